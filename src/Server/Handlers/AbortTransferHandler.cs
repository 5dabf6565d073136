/*
 * Handles an abort request. The body is UTF-8 JSON naming the correlation ID of a transfer, and
 * that ID is handed to a callback. The outcome is replied as a serialized FileOperationResult
 * whose Path carries the ID. Every reply goes through the base class's chunked text sender, so
 * nothing is sent when the request has no reply-to queue.
 */
namespace SecureConnect.Server.Handlers;

using System.Text.Json;
using SecureConnect.Models;

/// <summary>
/// Handles ABOR commands for aborting ongoing file transfers.
/// </summary>
public class AbortTransferHandler : ChunkedCommandHandler
{
    /// <summary>
    /// ServerBuilder supplies the server's AbortTransfer here, which cancels any active transfer
    /// with that ID and drops its partial chunks. It returns nothing, so success is reported
    /// whether or not a matching transfer existed.
    /// </summary>
    private readonly Action<string> _abortCallback;

    /// <summary>
    /// Initializes a new instance of the <see cref="AbortTransferHandler"/> class.
    /// </summary>
    /// <param name="abortCallback">Callback to abort a transfer by correlation ID.</param>
    public AbortTransferHandler(Action<string> abortCallback)
    {
        _abortCallback = abortCallback ?? throw new ArgumentNullException(nameof(abortCallback));
    }

    /// <summary>
    /// Handles the ABOR command.
    /// </summary>
    public async Task HandleAsync(RabbitMQ.Client.IChannel channel, MessageContext context, byte[] data, CancellationToken cancellationToken = default)
    {
        try
        {
            var json = System.Text.Encoding.UTF8.GetString(data);
            var request = JsonSerializer.Deserialize<AbortTransferRequest>(json);

            // Deserialize yields null for a JSON null body. Malformed JSON throws instead and is
            // answered by the catch below.
            if (request == null || string.IsNullOrWhiteSpace(request.CorrelationId))
            {
                var errorResult = new FileOperationResult
                {
                    Success = false,
                    Message = "Invalid abort request",
                    Path = request?.CorrelationId ?? string.Empty
                };
                await SendJsonResponseAsync(channel, context, errorResult, cancellationToken);
                return;
            }

            _abortCallback(request.CorrelationId);

            var successResult = new FileOperationResult
            {
                Success = true,
                Message = "Transfer aborted successfully",
                Path = request.CorrelationId
            };
            await SendJsonResponseAsync(channel, context, successResult, cancellationToken);
        }
        catch (Exception ex)
        {
            // Reached on a deserialization error or a throwing callback. Path stays empty because
            // the request may never have been parsed.
            var errorResult = new FileOperationResult
            {
                Success = false,
                Message = $"Failed to abort transfer: {ex.Message}",
                Path = string.Empty
            };
            await SendJsonResponseAsync(channel, context, errorResult, cancellationToken);
        }
    }

    private async Task SendJsonResponseAsync(RabbitMQ.Client.IChannel channel, MessageContext context, FileOperationResult result, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.Serialize(result);
        await SendChunkedTextResponseAsync(channel, context, json, "Transfer aborted", cancellationToken: cancellationToken);
    }
}
