namespace SecureConnect.Client;

/// <summary>
/// Low-level client interface for sending messages to a SecureConnect server.
/// </summary>
public interface ISecureConnectClient : IDisposable
{
    /// <summary>
    /// Sends a request and waits for a single response.
    /// </summary>
    Task<byte[]> SendAsync(string routingKey, byte[] data, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends a request and waits for chunked responses until termination.
    /// </summary>
    Task<byte[]> SendChunkedAsync(string routingKey, byte[] data, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends a text message and waits for a response.
    /// </summary>
    Task<byte[]> SendTextAsync(string routingKey, string message, CancellationToken cancellationToken = default);
}
