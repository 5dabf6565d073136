using System.Security.Cryptography;
using System.Text.Json;
using SecureConnect.Configuration;
using SecureConnect.Core;
using SecureConnect.Models;

namespace SecureConnect.Client
{
    /// <summary>
    /// Handles file service communication and operations.
    /// </summary>
    public class FileServiceClient : IFileServiceClient
    {
        private readonly RpcClient _rpcClient;
        private readonly string _queueName;
        /// <summary>
        /// True only when this instance created its RpcClient. A shared client is left for its
        /// owner to dispose.
        /// </summary>
        private readonly bool _ownsConnection;

        /// <summary>
        /// Private constructor for dependency injection of RpcClient.
        /// </summary>
        private FileServiceClient(RpcClient rpcClient, string queueName, bool ownsConnection)
        {
            _rpcClient = rpcClient;
            _queueName = queueName;
            _ownsConnection = ownsConnection;
        }

        /// <summary>
        /// Factory method to create a FileServiceClient with its own connection.
        /// </summary>
        public static async Task<FileServiceClient> CreateAsync(
            RabbitMQConfig config, 
            SecureConnectOptions? options = null, 
            LicenseOptions? licenseOptions = null,
            CancellationToken cancellationToken = default)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            var rpcClient = await RpcClient.CreateAsync(config, options, licenseOptions, cancellationToken);
            // Passing true marks the connection as owned, so Dispose closes it.
            return new FileServiceClient(rpcClient, config.QueueName, true);
        }

        /// <summary>
        /// Factory method to create a FileServiceClient using a shared RpcClient connection.
        /// </summary>
        public static FileServiceClient CreateFromSharedConnection(RpcClient sharedRpcClient, string queueName)
        {
            if (sharedRpcClient == null)
                throw new ArgumentNullException(nameof(sharedRpcClient));

            // queueName is not checked for null here, unlike the shared client.
            return new FileServiceClient(sharedRpcClient, queueName, false);
        }

        /// <summary>
        /// Initializes a new instance of the FileServiceClient class that creates its own connection.
        /// </summary>
        /// <param name="config">RabbitMQ configuration.</param>
        /// <param name="options">SecureConnect client configuration options.</param>
        /// <param name="licenseOptions">License configuration options for validation.</param>
        [Obsolete("Use CreateAsync instead to avoid deadlocks with async licensing")]
        public FileServiceClient(
            RabbitMQConfig config, 
            SecureConnectOptions? options = null, 
            LicenseOptions? licenseOptions = null)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            // This may cause deadlocks if called from async contexts - use CreateAsync instead.
            var instance = CreateAsync(config, options, licenseOptions, default).GetAwaiter().GetResult();
            _rpcClient = instance._rpcClient;
            _queueName = instance._queueName;
            // Copies true from the temporary instance, so this object disposes the connection it
            // created.
            _ownsConnection = instance._ownsConnection;
        }

        /// <summary>
        /// Lists the contents of a directory on the remote server.
        /// </summary>
        public async Task<FileListResult> ListDirectoryAsync(string path, CancellationToken cancellationToken = default)
        {
            // Path is filled in before the call so that failed results still carry the requested
            // path.
            var result = new FileListResult { Path = path };
            try
            {
                // Send LIST request with path in data
                var responseData = await _rpcClient.CallChunkedAsync(_queueName, path, "LIST", cancellationToken);
                var response = System.Text.Encoding.UTF8.GetString(responseData);
                
                // Parse response
                if (MessageUtilities.IsErrorMessage(response))
                {
                    result.Success = false;
                    result.ErrorMessage = response;
                    return result;
                }

                // Only reached when the response is not an error message. An empty listing still
                // counts as success.
                result.Entries = MessageUtilities.ParseDirectoryListing(response);
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Downloads a file from the remote server.
        /// </summary>
        public async Task<byte[]> DownloadFileAsync(string path, CancellationToken cancellationToken = default)
        {
            try
            {
                // Send RETR request with filepath as data
                var responseData = await _rpcClient.CallChunkedAsync(_queueName, path, "RETR", cancellationToken);
                
                // Check if the response is an error message
                // Error messages are typically short strings, while file contents are usually binary
                if (responseData != null && responseData.Length < 100)
                {
                    // Only responses under 100 bytes are checked, so longer payloads are always
                    // returned as file data.
                    var responseString = System.Text.Encoding.UTF8.GetString(responseData);
                    
                    // Check if the response is an error message
                    if (string.Equals(responseString, "File not found", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(responseString, "Invalid path", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(responseString, "Access denied", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(responseString, "Path traversal detected", StringComparison.OrdinalIgnoreCase) ||
                        responseString.StartsWith("File read error", StringComparison.OrdinalIgnoreCase))
                    {
                        // This IOException is not wrapped again, because the catch filter below
                        // skips IOException.
                        throw new IOException(responseString);
                    }
                }
                
                // Zero-length file data falls through and is returned as is.
                return responseData;
            }
            catch (Exception ex) when (ex is not IOException)
            {
                // Wraps every other failure, cancellation included, so callers only need to handle
                // IOException.
                throw new IOException($"Failed to download file: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Uploads a file to the remote server.
        /// </summary>
        /// <param name="localPath">Path to the local file to upload.</param>
        /// <param name="remotePath">Destination path on the remote server.</param>
        /// <param name="overwrite">Whether to overwrite if file exists.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public async Task<StoreFileResult> UploadFileAsync(
            string localPath,
            string remotePath,
            bool overwrite = false,
            CancellationToken cancellationToken = default)
        {
            // The file is checked before reading, so a missing file throws instead of returning a
            // failed StoreFileResult.
            if (!File.Exists(localPath))
            {
                throw new FileNotFoundException($"Local file not found: {localPath}");
            }

            // Read the file asynchronously using our compatibility helper
            var fileData = await CompatibilityExtensions.ReadAllBytesAsyncCompat(localPath, cancellationToken);
            // Only the file name goes to the server. The local directory part is dropped.
            var fileName = Path.GetFileName(localPath);
            return await UploadFileAsync(fileData, remotePath, fileName, overwrite, cancellationToken);
        }

        /// <summary>
        /// Uploads file data to the remote server.
        /// </summary>
        /// <param name="fileData">The file data to upload.</param>
        /// <param name="remotePath">Destination path on the remote server.</param>
        /// <param name="fileName">Original filename.</param>
        /// <param name="overwrite">Whether to overwrite if file exists.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public async Task<StoreFileResult> UploadFileAsync(
            byte[] fileData,
            string remotePath,
            string fileName,
            bool overwrite = false,
            CancellationToken cancellationToken = default)
        {
            // Create store file request JSON object
            var uploadRequest = new StoreFileRequest
            {
                DestinationPath = remotePath,
                Overwrite = overwrite,
                FileSize = fileData.Length,
                FileName = fileName
            };
            
            // Serialize the request to JSON string
            var uploadRequestJson = JsonSerializer.Serialize(uploadRequest);

            // The request metadata travels as JSON text and the file bytes as a separate
            // attachment. FileSize must match the attachment length.
            try
            {
                // Send STOR request with JSON containing destination_path, file_size, and overwrite in the data and the actual file data as attachment
                var responseData = await _rpcClient.CallChunkedWithDataAsync(_queueName, uploadRequestJson, fileData, "STOR", cancellationToken);
                
                // Deserialize the response JSON
                var storeFileResult = JsonSerializer.Deserialize<StoreFileResult>(System.Text.Encoding.UTF8.GetString(responseData));
                // A JSON null response maps to a failed result rather than null.
                return storeFileResult ?? new StoreFileResult 
                { 
                    Success = false, 
                    Message = "Failed to parse response" 
                };
            }
            catch (Exception ex)
            {
                // Upload failures, including cancellation, come back as a result and are not
                // thrown.
                return new StoreFileResult 
                { 
                    Success = false, 
                    Message = $"Upload failed: {ex.Message}" 
                };
            }
        }

        /// <summary>
        /// Deletes a file on the remote server.
        /// </summary>
        /// <param name="remotePath">Path to the file to delete.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public async Task<FileOperationResult> DeleteFileAsync(string remotePath, CancellationToken cancellationToken = default)
        {
            // Unlike the JSON-wrapped requests, the bare remote path is the whole message body.
            try
            {
                var responseData = await _rpcClient.CallChunkedAsync(_queueName, remotePath, "DELE", cancellationToken);
                var deleteResult = JsonSerializer.Deserialize<FileOperationResult>(System.Text.Encoding.UTF8.GetString(responseData));
                // The same null fallback applies to every JSON reply in this class.
                return deleteResult ?? new FileOperationResult 
                { 
                    Success = false, 
                    Message = "Failed to parse response" 
                };
            }
            catch (Exception ex)
            {
                // Path is set only on this failure path. A server reply carries whatever Path it
                // deserialized.
                return new FileOperationResult 
                { 
                    Success = false, 
                    Message = $"Delete failed: {ex.Message}",
                    Path = remotePath
                };
            }
        }

        /// <summary>
        /// Creates a directory on the remote server.
        /// </summary>
        /// <param name="remotePath">Path where the directory should be created.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public async Task<FileOperationResult> CreateDirectoryAsync(string remotePath, CancellationToken cancellationToken = default)
        {
            try
            {
                var responseData = await _rpcClient.CallChunkedAsync(_queueName, remotePath, "MKD", cancellationToken);
                var mkdirResult = JsonSerializer.Deserialize<FileOperationResult>(System.Text.Encoding.UTF8.GetString(responseData));
                return mkdirResult ?? new FileOperationResult 
                { 
                    Success = false, 
                    Message = "Failed to parse response" 
                };
            }
            catch (Exception ex)
            {
                return new FileOperationResult 
                { 
                    Success = false, 
                    Message = $"Create directory failed: {ex.Message}",
                    Path = remotePath
                };
            }
        }

        /// <summary>
        /// Deletes a directory on the remote server.
        /// </summary>
        /// <param name="remotePath">Path to the directory to delete.</param>
        /// <param name="recursive">Whether to delete recursively.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public async Task<FileOperationResult> DeleteDirectoryAsync(string remotePath, bool recursive = false, CancellationToken cancellationToken = default)
        {
            try
            {
                // Construct JSON object with path and recursive
                var removeRequest = new RemoveDirectoryRequest
                {
                    Path = remotePath,
                    Recursive = recursive
                };
                
                // Serialize the request to JSON string
                var removeRequestJson = JsonSerializer.Serialize(removeRequest);
                
                // Path and the recursive flag are sent together as JSON. MKD and DELE send only
                // the raw path.
                var responseData = await _rpcClient.CallChunkedAsync(_queueName, removeRequestJson, "RMD", cancellationToken);
                var rmdirResult = JsonSerializer.Deserialize<FileOperationResult>(System.Text.Encoding.UTF8.GetString(responseData));
                return rmdirResult ?? new FileOperationResult 
                { 
                    Success = false, 
                    Message = "Failed to parse response" 
                };
            }
            catch (Exception ex)
            {
                return new FileOperationResult 
                { 
                    Success = false, 
                    Message = $"Delete directory failed: {ex.Message}",
                    Path = remotePath
                };
            }
        }

        /// <summary>
        /// Gets the hash of a file on the remote server.
        /// </summary>
        /// <param name="remotePath">Path to the file.</param>
        /// <param name="algorithm">Hash algorithm to use.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public async Task<HashResult> GetFileHashAsync(
            string remotePath, 
            HashAlgorithmType algorithm = HashAlgorithmType.SHA256, 
            CancellationToken cancellationToken = default)
        {
            // Unlike the other operations, hash failures are thrown as IOException instead of
            // being returned as a result.
            try
            {
                // Construct JSON object with path and algorithm
                var hashRequest = new HashRequest
                {
                    FilePath = remotePath,
                    Algorithm = algorithm.ToString()
                };
                
                // Serialize the request to JSON string
                var hashRequestJson = JsonSerializer.Serialize(hashRequest);
                
                var responseData = await _rpcClient.CallChunkedAsync(_queueName, hashRequestJson, "HASH", cancellationToken);
                var hashResult = JsonSerializer.Deserialize<HashResult>(System.Text.Encoding.UTF8.GetString(responseData));
                // A null reply gives an empty Hash, and VerifyFileIntegrityAsync then returns
                // false against any local hash.
                return hashResult ?? new HashResult 
                { 
                    FilePath = remotePath,
                    Algorithm = algorithm.ToString(),
                    Hash = string.Empty
                };
            }
            catch (Exception ex)
            {
                // Cancellation is also wrapped here, so callers see an IOException with the inner
                // exception attached.
                throw new IOException($"Failed to get file hash: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Verifies file integrity by comparing local and remote hashes.
        /// </summary>
        /// <param name="localPath">Path to the local file.</param>
        /// <param name="remotePath">Path to the remote file.</param>
        /// <param name="algorithm">Hash algorithm to use.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public async Task<bool> VerifyFileIntegrityAsync(
            string localPath, 
            string remotePath, 
            HashAlgorithmType algorithm = HashAlgorithmType.SHA256,
            CancellationToken cancellationToken = default)
        {
            if (!File.Exists(localPath))
            {
                throw new FileNotFoundException($"Local file not found: {localPath}");
            }
            
            // Calculate local file hash
            var localHash = await CalculateLocalFileHashAsync(localPath, algorithm, cancellationToken);
            
            // Get remote file hash
            var remoteHashObj = await GetFileHashAsync(remotePath, algorithm, cancellationToken);
            
            // Compare hashes (case insensitive)
            return string.Equals(localHash, remoteHashObj.Hash, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Aborts an active file transfer operation.
        /// </summary>
        /// <param name="correlationId">The correlation ID of the file transfer to abort.</param>
        /// <param name="reason">Optional reason for aborting the transfer.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public async Task<FileOperationResult> AbortTransferAsync(
            string correlationId,
            string? reason = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // Construct JSON object with correlationId and optional reason
                var abortRequest = new AbortTransferRequest
                {
                    CorrelationId = correlationId,
                    Reason = reason
                };
                
                // Serialize the request to JSON string
                var abortRequestJson = JsonSerializer.Serialize(abortRequest);
                
                var responseData = await _rpcClient.CallChunkedAsync(_queueName, abortRequestJson, "ABOR", cancellationToken);
                var abortResult = JsonSerializer.Deserialize<FileOperationResult>(System.Text.Encoding.UTF8.GetString(responseData));
                return abortResult ?? new FileOperationResult 
                { 
                    Success = false, 
                    Message = "Failed to parse response" 
                };
            }
            catch (Exception ex)
            {
                // On failure the correlation ID is reported in Path, since this request has no
                // file path.
                return new FileOperationResult 
                { 
                    Success = false, 
                    Message = $"Abort failed: {ex.Message}",
                    Path = correlationId
                };
            }
        }

        /// <summary>
        /// Calculates the hash of a local file.
        /// </summary>
        private static async Task<string> CalculateLocalFileHashAsync(
            string filePath, 
            HashAlgorithmType algorithm, 
            CancellationToken cancellationToken)
        {
            using var stream = File.OpenRead(filePath);
            // Any enum value not listed falls back to SHA256 locally, while the request still
            // sends algorithm.ToString().
            using var hashAlgorithm = algorithm switch
            {
                HashAlgorithmType.MD5 => (HashAlgorithm)MD5.Create(),
                HashAlgorithmType.SHA1 => SHA1.Create(),
                HashAlgorithmType.SHA256 => SHA256.Create(),
                HashAlgorithmType.SHA512 => SHA512.Create(),
                _ => SHA256.Create()
            };
            
            var hashBytes = await CompatibilityExtensions.ComputeHashAsyncCompat(hashAlgorithm, stream, cancellationToken);
            // Lowercase hex of the digest. For example, SHA256 gives 32 bytes, which is 64
            // characters.
            return Convert.ToHexString(hashBytes).ToLowerInvariant();
        }


        public void Dispose()
        {
            // A shared RpcClient is left alone so that other clients using it keep working.
            if (_ownsConnection)
            {
                _rpcClient?.Dispose();
            }
        }
    }
}
