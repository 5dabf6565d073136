namespace SecureConnect.Server.Handlers;

using SecureConnect.Core;

/// <summary>
/// Handles PING commands by echoing back the received data.
/// </summary>
public class PingHandler : ChunkedCommandHandler
{
    /// <summary>
    /// Handles the PING command.
    /// </summary>
    public async Task HandleAsync(RabbitMQ.Client.IChannel channel, MessageContext context, byte[] data, CancellationToken cancellationToken = default)
    {
        try
        {
            // The payload is echoed byte for byte; if sending it throws, a terminal error message
            // is tried instead.
            await SendChunkedResponseAsync(channel, context, data, "End of ping", cancellationToken: cancellationToken);
        }
        catch (Exception ex)
        {
            await SendErrorResponseAsync(channel, context, $"PING error: {ex.Message}", cancellationToken);
        }
    }
}
