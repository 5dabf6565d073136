/*
 * Stores an uploaded file under a fixed base directory. The JSON StoreFileRequest in data gives
 * the destination and overwrite flag, while the file bytes come from context.ChunkedData, which
 * the chunked receive has already assembled. The handler validates the path, refuses to replace an
 * existing file unless Overwrite is set, creates missing parent directories, rejects empty data
 * and writes the bytes. Each outcome is answered with a StoreFileResult serialized to JSON and
 * sent as chunked text ending with "End of upload".
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RabbitMQ.Client;
using SecureConnect.Core;
using SecureConnect.Models;

namespace SecureConnect.Server.Handlers
{
    /// <summary>
    /// Handler for store file commands
    /// Uses ChunkedCommandHandler for chunked data reception
    /// </summary>
    public class StoreFileHandler : ChunkedCommandHandler
    {
        /// <summary>
        /// Root against which every destination path is combined.
        /// </summary>
        private readonly string _baseDirectory;

        /// <summary>
        /// Initialize the store file handler
        /// </summary>
        /// <param name="baseDirectory">Base directory for file operations</param>
        public StoreFileHandler(string baseDirectory)
        {
            // A null base directory fails at construction.
            _baseDirectory = baseDirectory ?? throw new ArgumentNullException(nameof(baseDirectory));
        }

        /// <summary>
        /// Handle store file command
        /// </summary>
        /// <param name="channel">AMQP channel</param>
        /// <param name="context">Message context with ChunkedData already assembled</param>
        /// <param name="data">Request data containing StoreFileRequest JSON</param>
        /// <param name="cancellationToken">Cancellation token</param>
        public async Task HandleAsync(IChannel channel, MessageContext context, byte[] data, CancellationToken cancellationToken = default)
        {
            try
            {
                // Deserialize the store file request
                var jsonString = Encoding.UTF8.GetString(data);
                // Malformed JSON throws and is reported through the general catch as a "File write
                // error".
                var request = JsonSerializer.Deserialize<StoreFileRequest>(jsonString);

                // FilePath is not set on this reply, so it keeps StoreFileResult's default.
                if (request == null || string.IsNullOrWhiteSpace(request.DestinationPath))
                {
                    var errorResult = new StoreFileResult
                    {
                        Success = false,
                        Message = "Invalid path"
                    };
                    await SendJsonResponseAsync(channel, context, errorResult, cancellationToken);
                    return;
                }

                // Validate path to prevent traversal attacks
                var safePath = PathValidator.CombineSafely(_baseDirectory, request.DestinationPath);
                // A null result from CombineSafely is the only case reported as traversal.
                if (safePath == null)
                {
                    var errorResult = new StoreFileResult
                    {
                        Success = false,
                        Message = "Path traversal detected"
                    };
                    await SendJsonResponseAsync(channel, context, errorResult, cancellationToken);
                    return;
                }

                // Check if file exists and handle overwrite
                if (File.Exists(safePath) && !request.Overwrite)
                {
                    // With Overwrite true this check is skipped and the later write replaces the
                    // existing file's contents.
                    var errorResult = new StoreFileResult
                    {
                        Success = false,
                        Message = "File already exists",
                        FilePath = request.DestinationPath
                    };
                    await SendJsonResponseAsync(channel, context, errorResult, cancellationToken);
                    return;
                }

                // Ensure directory exists
                var directory = Path.GetDirectoryName(safePath);
                // This runs before the data-length check, so a request later refused for having no
                // data may already have created its parent directories.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    // CreateDirectory creates every missing level, so "a/b/c.txt" under a fresh
                    // base creates both a and a/b.
                    Directory.CreateDirectory(directory);
                }

                // Get file data from chunked transfer
                byte[] fileData = context.ChunkedData ?? Array.Empty<byte>();

                // Null ChunkedData and a zero-length array both end here, so a zero-byte file
                // cannot be stored through this handler.
                if (fileData.Length == 0)
                {
                    var errorResult = new StoreFileResult
                    {
                        Success = false,
                        Message = "No file data received"
                    };
                    await SendJsonResponseAsync(channel, context, errorResult, cancellationToken);
                    return;
                }

                // Write file to disk
                await CompatibilityExtensions.WriteAllBytesAsyncCompat(safePath, fileData, cancellationToken);

                // Send success response
                var successResult = new StoreFileResult
                {
                    Success = true,
                    Message = "File uploaded successfully",
                    FilePath = request.DestinationPath,
                    BytesWritten = fileData.Length
                };
                // BytesWritten is the array length, for example 20000 for a 20000-byte upload.
                await SendJsonResponseAsync(channel, context, successResult, cancellationToken);
            }
            catch (UnauthorizedAccessException)
            {
                // Covers permission failures from directory creation or the write; no path is
                // echoed.
                var errorResult = new StoreFileResult
                {
                    Success = false,
                    Message = "Access denied"
                };
                await SendJsonResponseAsync(channel, context, errorResult, cancellationToken);
            }
            catch (Exception ex)
            {
                // Covers JSON, I/O and other failures, and sends the exception message back in
                // Message.
                var errorResult = new StoreFileResult
                {
                    Success = false,
                    Message = "File write error: " + ex.Message
                };
                await SendJsonResponseAsync(channel, context, errorResult, cancellationToken);
            }
        }

        /// <summary>
        /// Send JSON response with termination message
        /// </summary>
        private async Task SendJsonResponseAsync(IChannel channel, MessageContext context, StoreFileResult result, CancellationToken cancellationToken)
        {
            var json = JsonSerializer.Serialize(result);
            // The JSON reply is split into DefaultChunkSize pieces, followed by the "End of
            // upload" terminator.
            await SendChunkedTextResponseAsync(channel, context, json, "End of upload", ProtocolConstants.DefaultChunkSize, cancellationToken);
        }
    }
}
