namespace SecureConnect.Server;

using RabbitMQ.Client;
using SecureConnect.Core;

/// <summary>
/// Abstract base class for command handlers that support chunked responses.
/// </summary>
public abstract class ChunkedCommandHandler
{
    /// <summary>
    /// Sends the chunked response to the client.
    /// </summary>
    /// <param name="channel">The RabbitMQ channel.</param>
    /// <param name="context">The message context.</param>
    /// <param name="data">The data to send.</param>
    /// <param name="terminationMessage">The termination message.</param>
    /// <param name="chunkSize">The chunk size in bytes.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    protected async Task SendChunkedResponseAsync(IChannel channel, MessageContext context, byte[] data, string terminationMessage, int chunkSize = ProtocolConstants.DefaultChunkSize, CancellationToken cancellationToken = default)
    {
        // With no reply queue the request is fire-and-forget: nothing is chunked or published.
        if (string.IsNullOrEmpty(context.ReplyTo))
            return;

        string replyTo = context.ReplyTo;

        var chunkedManager = new ChunkedTransferManager(chunkSize);
        var chunks = chunkedManager.CreateChunks(data, terminationMessage);

        foreach (var chunk in chunks)
        {
            // Each chunk carries the request's correlation id and its own sequence number in Type,
            // so the receiver can match and order the pieces.
            var props = new BasicProperties
            {
                CorrelationId = context.CorrelationId,
                Type = chunk.Sequence.ToString()
            };

            // The default exchange routes straight to the queue named replyTo; with mandatory
            // false an unroutable reply is dropped without notice.
            await channel.BasicPublishAsync("", replyTo, false, props, chunk.Data, cancellationToken);
        }
    }

    /// <summary>
    /// Sends the chunked response to the client.
    /// </summary>
    /// <param name="channel">The RabbitMQ channel.</param>
    /// <param name="context">The message context.</param>
    /// <param name="text">The text to send.</param>
    /// <param name="terminationMessage">The termination message.</param>
    /// <param name="chunkSize">The chunk size in bytes.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    protected async Task SendChunkedTextResponseAsync(IChannel channel, MessageContext context, string text, string terminationMessage, int chunkSize = ProtocolConstants.DefaultChunkSize, CancellationToken cancellationToken = default)
    {
        // Text is always sent as UTF-8, and the chunk size counts bytes, not characters.
        var data = System.Text.Encoding.UTF8.GetBytes(text);
        await SendChunkedResponseAsync(channel, context, data, terminationMessage, chunkSize, cancellationToken);
    }

    /// <summary>
    /// Sends an error response to the client.
    /// </summary>
    /// <param name="channel">The RabbitMQ channel.</param>
    /// <param name="context">The message context.</param>
    /// <param name="errorMessage">The error message.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    protected async Task SendErrorResponseAsync(IChannel channel, MessageContext context, string errorMessage, CancellationToken cancellationToken = default)
    {
        // Same rule as the chunked path: no reply queue, no reply.
        if (string.IsNullOrEmpty(context.ReplyTo))
            return;

        string replyTo = context.ReplyTo;

        // An error is one unchunked message whose Type is the termination sequence, so a receiver
        // reading sequence numbers treats it as the final message.
        var props = new BasicProperties
        {
            CorrelationId = context.CorrelationId,
            Type = ProtocolConstants.TerminationSequence.ToString()
        };

        var data = System.Text.Encoding.UTF8.GetBytes(errorMessage);
        await channel.BasicPublishAsync("", replyTo, false, props, data, cancellationToken);
    }
}
