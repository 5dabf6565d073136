using SecureConnect.Models;

namespace SecureConnect.Client;

/// <summary>
/// High-level client for the SecureConnect file service.
/// Provides file system operations with hash-based integrity verification.
/// </summary>
public interface IFileServiceClient : IDisposable
{
    /// <summary>
    /// Lists contents of a directory on the server.
    /// </summary>
    /// <param name="path">The directory path to list.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The file listing result.</returns>
    /// <exception cref="SecureConnectException">Thrown when the operation fails.</exception>
    Task<FileListResult> ListDirectoryAsync(
        string path,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Downloads a file from the server.
    /// </summary>
    /// <param name="path">The file path to download.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The file contents as bytes.</returns>
    /// <exception cref="SecureConnectException">Thrown when the operation fails.</exception>
    Task<byte[]> DownloadFileAsync(
        string path,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Uploads a file from a local path to the server.
    /// </summary>
    /// <param name="localPath">The local file path.</param>
    /// <param name="remotePath">The destination path on the server.</param>
    /// <param name="overwrite">Whether to overwrite existing files.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The storage result.</returns>
    /// <exception cref="SecureConnectException">Thrown when the operation fails.</exception>
    Task<StoreFileResult> UploadFileAsync(
        string localPath,
        string remotePath,
        bool overwrite = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Uploads a file from bytes to the server.
    /// </summary>
    /// <param name="fileData">The file contents.</param>
    /// <param name="remotePath">The destination directory on the server.</param>
    /// <param name="fileName">The destination file name.</param>
    /// <param name="overwrite">Whether to overwrite existing files.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The storage result.</returns>
    /// <exception cref="SecureConnectException">Thrown when the operation fails.</exception>
    Task<StoreFileResult> UploadFileAsync(
        byte[] fileData,
        string remotePath,
        string fileName,
        bool overwrite = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a file on the server.
    /// </summary>
    /// <param name="remotePath">The file path to delete.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The operation result.</returns>
    /// <exception cref="SecureConnectException">Thrown when the operation fails.</exception>
    Task<FileOperationResult> DeleteFileAsync(
        string remotePath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a directory on the server.
    /// </summary>
    /// <param name="remotePath">The directory path to create.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The operation result.</returns>
    /// <exception cref="SecureConnectException">Thrown when the operation fails.</exception>
    Task<FileOperationResult> CreateDirectoryAsync(
        string remotePath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a directory on the server.
    /// </summary>
    /// <param name="remotePath">The directory path to delete.</param>
    /// <param name="recursive">Whether to delete subdirectories recursively.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The operation result.</returns>
    /// <exception cref="SecureConnectException">Thrown when the operation fails.</exception>
    Task<FileOperationResult> DeleteDirectoryAsync(
        string remotePath,
        bool recursive = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the hash of a file on the server.
    /// </summary>
    /// <param name="remotePath">The file path.</param>
    /// <param name="algorithm">The hash algorithm.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The hash result.</returns>
    /// <exception cref="SecureConnectException">Thrown when the operation fails.</exception>
    Task<HashResult> GetFileHashAsync(
        string remotePath,
        HashAlgorithmType algorithm = HashAlgorithmType.SHA256,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Verifies file integrity by comparing local and remote hashes.
    /// </summary>
    /// <param name="localPath">The local file path.</param>
    /// <param name="remotePath">The remote file path.</param>
    /// <param name="algorithm">The hash algorithm.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Whether the files match.</returns>
    /// <exception cref="SecureConnectException">Thrown when the operation fails.</exception>
    Task<bool> VerifyFileIntegrityAsync(
        string localPath,
        string remotePath,
        HashAlgorithmType algorithm = HashAlgorithmType.SHA256,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Requests abort for one or more active transfers sharing an orchestration id.
    /// </summary>
    /// <param name="correlationId">
    /// Orchestration/correlation id shared by all transfers that must be aborted.
    /// </param>
    /// <param name="reason">Optional abort reason.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The operation result.</returns>
    /// <exception cref="SecureConnectException">Thrown when the operation fails.</exception>
    Task<FileOperationResult> AbortTransferAsync(
        string correlationId,
        string? reason = null,
        CancellationToken cancellationToken = default);
}
