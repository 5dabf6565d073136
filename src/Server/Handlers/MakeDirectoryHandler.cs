/*
 * Creates a directory under a fixed base directory. The body is the relative path as plain,
 * trimmed UTF-8 text. After an emptiness check, PathValidator combines it under the base, an
 * existing directory is refused, and Directory.CreateDirectory does the work. Each outcome is
 * replied as a serialized FileOperationResult echoing the trimmed path, through the base class's
 * chunked text sender.
 */
namespace SecureConnect.Server.Handlers;

using System.Text.Json;
using SecureConnect.Models;

/// <summary>
/// Handles MKD commands for creating directories on the server.
/// </summary>
public class MakeDirectoryHandler : ChunkedCommandHandler
{
    private readonly string _baseDirectory;

    /// <summary>
    /// Initializes a new instance of the <see cref="MakeDirectoryHandler"/> class.
    /// </summary>
    /// <param name="baseDirectory">The base directory for file operations.</param>
    public MakeDirectoryHandler(string baseDirectory)
    {
        _baseDirectory = baseDirectory ?? throw new ArgumentNullException(nameof(baseDirectory));
    }

    /// <summary>
    /// Handles the MKD command.
    /// </summary>
    public async Task HandleAsync(RabbitMQ.Client.IChannel channel, MessageContext context, byte[] data, CancellationToken cancellationToken = default)
    {
        try
        {
            var relativePath = System.Text.Encoding.UTF8.GetString(data).Trim();

            // Whitespace-only bodies trim to empty and are rejected before any file-system call.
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

            // Null means the path held "..", a drive letter or a UNC prefix and was not combined.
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

            // An existing directory is reported as a failure, not as success. An existing file of
            // the same name passes this check and makes CreateDirectory throw, which the catch
            // reports.
            if (Directory.Exists(fullPath))
            {
                var errorResult = new FileOperationResult
                {
                    Success = false,
                    Message = "Directory already exists",
                    Path = relativePath
                };
                await SendJsonResponseAsync(channel, context, errorResult, cancellationToken);
                return;
            }

            // Missing parent directories are created too, so "a/b/c" under an empty base creates
            // a, a/b and a/b/c in one call.
            Directory.CreateDirectory(fullPath);

            var successResult = new FileOperationResult
            {
                Success = true,
                Message = "Directory created successfully",
                Path = relativePath
            };
            await SendJsonResponseAsync(channel, context, successResult, cancellationToken);
        }
        catch (Exception ex)
        {
            // The path is decoded again from data because relativePath exists only inside the try
            // block.
            var errorResult = new FileOperationResult
            {
                Success = false,
                Message = $"Failed to create directory: {ex.Message}",
                Path = System.Text.Encoding.UTF8.GetString(data).Trim()
            };
            await SendJsonResponseAsync(channel, context, errorResult, cancellationToken);
        }
    }

    private async Task SendJsonResponseAsync(RabbitMQ.Client.IChannel channel, MessageContext context, FileOperationResult result, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.Serialize(result);
        await SendChunkedTextResponseAsync(channel, context, json, "End of list", cancellationToken: cancellationToken);
    }
}
