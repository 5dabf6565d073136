/*
 * Deletes one file under a fixed base directory. The body is the relative path as plain, trimmed
 * UTF-8 text, not JSON. It is checked for emptiness, combined under the base by PathValidator, and
 * tested for existence before deletion. Every outcome is replied as a serialized
 * FileOperationResult that echoes the trimmed path, through the base class's chunked text sender.
 */
namespace SecureConnect.Server.Handlers;

using System.Text.Json;
using SecureConnect.Models;

/// <summary>
/// Handles DELE commands for deleting files from the server.
/// </summary>
public class DeleteFileHandler : ChunkedCommandHandler
{
    private readonly string _baseDirectory;

    /// <summary>
    /// Initializes a new instance of the <see cref="DeleteFileHandler"/> class.
    /// </summary>
    /// <param name="baseDirectory">The base directory for file operations.</param>
    public DeleteFileHandler(string baseDirectory)
    {
        _baseDirectory = baseDirectory ?? throw new ArgumentNullException(nameof(baseDirectory));
    }

    /// <summary>
    /// Handles the DELE command.
    /// </summary>
    public async Task HandleAsync(RabbitMQ.Client.IChannel channel, MessageContext context, byte[] data, CancellationToken cancellationToken = default)
    {
        try
        {
            var relativePath = System.Text.Encoding.UTF8.GetString(data).Trim();

            // A body of only whitespace trims to an empty string, which is what the error result
            // echoes as Path.
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                var errorResult = new FileOperationResult
                {
                    Success = false,
                    Message = "Invalid path",
                    Path = relativePath
                };
                await SendJsonResponseAsync(channel, context, errorResult, cancellationToken);
                return;
            }

            // CombineSafely returns null for paths holding "..", a drive letter or a UNC prefix.
            // Leading separators are stripped, so "/a.txt" resolves to a.txt inside the base
            // directory.
            var fullPath = PathValidator.CombineSafely(_baseDirectory, relativePath);
            if (fullPath == null)
            {
                var errorResult = new FileOperationResult
                {
                    Success = false,
                    Message = "Path traversal detected",
                    Path = relativePath
                };
                await SendJsonResponseAsync(channel, context, errorResult, cancellationToken);
                return;
            }

            // File.Exists is false for a directory, so naming a directory here reports "File not
            // found" rather than removing it.
            if (!File.Exists(fullPath))
            {
                var errorResult = new FileOperationResult
                {
                    Success = false,
                    Message = "File not found",
                    Path = relativePath
                };
                await SendJsonResponseAsync(channel, context, errorResult, cancellationToken);
                return;
            }

            // Delete the file
            File.Delete(fullPath);

            var successResult = new FileOperationResult
            {
                Success = true,
                Message = "File deleted successfully",
                Path = relativePath
            };
            await SendJsonResponseAsync(channel, context, successResult, cancellationToken);
        }
        catch (UnauthorizedAccessException)
        {
            // Permission failures get a fixed message. The path is decoded again from data because
            // relativePath exists only inside the try block.
            var errorResult = new FileOperationResult
            {
                Success = false,
                Message = "Access denied",
                Path = System.Text.Encoding.UTF8.GetString(data).Trim()
            };
            await SendJsonResponseAsync(channel, context, errorResult, cancellationToken);
        }
        catch (Exception ex)
        {
            // Any other failure, such as an IOException from File.Delete, is reported with the
            // exception's own message.
            var errorResult = new FileOperationResult
            {
                Success = false,
                Message = $"Failed to delete file: {ex.Message}",
                Path = System.Text.Encoding.UTF8.GetString(data).Trim()
            };
            await SendJsonResponseAsync(channel, context, errorResult, cancellationToken);
        }
    }

    private async Task SendJsonResponseAsync(RabbitMQ.Client.IChannel channel, MessageContext context, FileOperationResult result, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.Serialize(result);
        // The serialized result and this termination text are passed together to the base class,
        // which splits them into chunks for the reply queue.
        await SendChunkedTextResponseAsync(channel, context, json, "End of list", cancellationToken: cancellationToken);
    }
}
