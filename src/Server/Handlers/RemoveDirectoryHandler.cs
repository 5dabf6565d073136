/*
 * Deletes a directory named by a JSON RemoveDirectoryRequest, resolved under a fixed base
 * directory. The request is parsed, its path checked for emptiness, combined with the base by
 * PathValidator, tested for existence and, when not recursive, for emptiness before
 * Directory.Delete runs. Each outcome, including thrown exceptions, is answered with a
 * FileOperationResult serialized to JSON and sent as chunked text ending with the "End of list"
 * terminator.
 */
using RabbitMQ.Client;
using SecureConnect.Core;
using SecureConnect.Models;
using System.Text;
using System.Text.Json;

namespace SecureConnect.Server.Handlers;

/// <summary>
/// Handler for remove directory commands
/// Supports recursive deletion and directory validation
/// </summary>
public class RemoveDirectoryHandler : ChunkedCommandHandler
{
    /// <summary>
    /// Root against which every requested path is combined; requests cannot name a path outside it
    /// that CombineSafely accepts.
    /// </summary>
    private readonly string _baseDirectory;

    /// <summary>
    /// Initialize the remove directory handler
    /// </summary>
    /// <param name="baseDirectory">Base directory for file operations</param>
    public RemoveDirectoryHandler(string baseDirectory)
    {
        // A null base directory fails at construction, not on the first request.
        _baseDirectory = baseDirectory ?? throw new ArgumentNullException(nameof(baseDirectory));
    }

    /// <summary>
    /// Handle remove directory command
    /// </summary>
    /// <param name="channel">AMQP channel</param>
    /// <param name="context">Message context</param>
    /// <param name="data">Request data containing RemoveDirectoryRequest JSON</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task HandleAsync(IChannel channel, MessageContext context, byte[] data, CancellationToken cancellationToken = default)
    {
        try
        {
            // Deserialize the remove directory request
            var jsonString = Encoding.UTF8.GetString(data);
            // With default options property names match case-sensitively, so the JSON must use
            // "Path" and "Recursive"; malformed JSON throws and reaches the general catch, and the
            // literal null gives a null request.
            var request = JsonSerializer.Deserialize<RemoveDirectoryRequest>(jsonString);

            // A missing request or an empty or whitespace path ends here with "Invalid path".
            if (request == null || string.IsNullOrWhiteSpace(request.Path))
            {
                var errorResult = new FileOperationResult
                {
                    Success = false,
                    Message = "Invalid path",
                    Path = request?.Path ?? string.Empty
                };
                await SendJsonResponseAsync(channel, context, errorResult, cancellationToken);
                return;
            }

            // Validate path to prevent traversal attacks
            var safePath = PathValidator.CombineSafely(_baseDirectory, request.Path);
            // A null result from CombineSafely is the only case reported as traversal.
            if (safePath == null)
            {
                var errorResult = new FileOperationResult
                {
                    Success = false,
                    Message = "Path traversal detected",
                    Path = request.Path
                };
                await SendJsonResponseAsync(channel, context, errorResult, cancellationToken);
                return;
            }

            // Check if directory exists
            if (!Directory.Exists(safePath))
            {
                // Directory.Exists is also false when the path names a file, so a file path gets
                // this same reply.
                var errorResult = new FileOperationResult
                {
                    Success = false,
                    Message = "Folder not found",
                    Path = request.Path
                };
                await SendJsonResponseAsync(channel, context, errorResult, cancellationToken);
                return;
            }

            // Check if directory is empty when recursive is false
            if (!request.Recursive)
            {
                // Only the top level is inspected: one file or one subdirectory is enough to
                // refuse a non-recursive delete with a specific message.
                var files = Directory.GetFiles(safePath);
                var subdirs = Directory.GetDirectories(safePath);

                if (files.Length > 0 || subdirs.Length > 0)
                {
                    var errorResult = new FileOperationResult
                    {
                        Success = false,
                        Message = "Directory not empty",
                        Path = request.Path
                    };
                    await SendJsonResponseAsync(channel, context, errorResult, cancellationToken);
                    return;
                }
            }

            // Delete the directory
            Directory.Delete(safePath, request.Recursive);

            // Send success response
            var successResult = new FileOperationResult
            {
                Success = true,
                Message = "Directory deleted successfully",
                Path = request.Path
            };

            // Path echoes the relative path from the request, not the resolved full path.
            await SendJsonResponseAsync(channel, context, successResult, cancellationToken);
        }
        catch (UnauthorizedAccessException)
        {
            // Path is left empty here because the request is not in scope inside the catch.
            var errorResult = new FileOperationResult
            {
                Success = false,
                Message = "Access denied",
                Path = string.Empty
            };
            await SendJsonResponseAsync(channel, context, errorResult, cancellationToken);
        }
        catch (Exception ex)
        {
            // Covers JSON, I/O and other failures; the exception message is sent back to the
            // caller as part of Message.
            var errorResult = new FileOperationResult
            {
                Success = false,
                Message = "Failed to delete directory: " + ex.Message,
                Path = string.Empty
            };
            await SendJsonResponseAsync(channel, context, errorResult, cancellationToken);
        }
    }

    /// <summary>
    /// Send JSON response with termination message
    /// </summary>
    private async Task SendJsonResponseAsync(IChannel channel, MessageContext context, FileOperationResult result, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.Serialize(result);
        // The JSON reply is split into DefaultChunkSize pieces, followed by the "End of list"
        // terminator.
        await SendChunkedTextResponseAsync(channel, context, json, "End of list", ProtocolConstants.DefaultChunkSize, cancellationToken);
    }
}
