/*
 * Answers a download request whose body is a UTF-8 path relative to the base folder. The path is
 * trimmed, checked for being blank, for leaving the base and for naming an existing file, then
 * read whole into memory and sent as chunks closed by the end-of-file message. Invalid path,
 * traversal, missing file and access denied go back as bare messages, which the client raises as
 * IOException text. Only other failures get the file-read-error prefix.
 */
namespace SecureConnect.Server.Handlers;

using System.Text;
using SecureConnect.Core;

/// <summary>
/// Handles RETR commands for downloading files from the server.
/// </summary>
public class RetrieveFileHandler : ChunkedCommandHandler
{
    /// <summary>
    /// Root that every requested path is combined with.
    /// </summary>
    private readonly string _baseDirectory;

    /// <summary>
    /// Initializes a new instance of the <see cref="RetrieveFileHandler"/> class.
    /// </summary>
    /// <param name="baseDirectory">The base directory for file operations.</param>
    public RetrieveFileHandler(string baseDirectory)
    {
        _baseDirectory = baseDirectory ?? throw new ArgumentNullException(nameof(baseDirectory));
    }

    /// <summary>
    /// Handles the RETR command: the file's bytes, chunked.
    /// </summary>
    public async Task HandleAsync(RabbitMQ.Client.IChannel channel, MessageContext context, byte[] data, CancellationToken cancellationToken = default)
    {
        try
        {
            var relativePath = Encoding.UTF8.GetString(data).Trim();

            if (string.IsNullOrWhiteSpace(relativePath))
            {
                await SendErrorResponseAsync(channel, context, ProtocolConstants.ErrorMessages.InvalidPath, cancellationToken);
                return;
            }

            // A null result means the path leaves the base folder, for example "../outside.bin".
            var fullPath = PathValidator.CombineSafely(_baseDirectory, relativePath);
            if (fullPath == null)
            {
                await SendErrorResponseAsync(channel, context, ProtocolConstants.ErrorMessages.PathTraversalDetected, cancellationToken);
                return;
            }

            // This is false for a folder as well, so a folder path is answered with
            // file-not-found.
            if (!File.Exists(fullPath))
            {
                await SendErrorResponseAsync(channel, context, ProtocolConstants.ErrorMessages.FileNotFound, cancellationToken);
                return;
            }

            // The whole file is held in memory before any chunk goes out. An empty file gives zero
            // bytes, which the client receives as an empty array.
            var fileData = await CompatibilityExtensions.ReadAllBytesAsyncCompat(fullPath, cancellationToken);
            await SendChunkedResponseAsync(channel, context, fileData, ProtocolConstants.TerminationMessages.EndOfFile, cancellationToken: cancellationToken);
        }
        catch (UnauthorizedAccessException)
        {
            // Raised when the file exists but cannot be opened for reading.
            await SendErrorResponseAsync(channel, context, ProtocolConstants.ErrorMessages.AccessDenied, cancellationToken);
        }
        catch (Exception ex)
        {
            await SendErrorResponseAsync(channel, context, $"{ProtocolConstants.ErrorMessages.FileReadError}: {ex.Message}", cancellationToken);
        }
    }
}
