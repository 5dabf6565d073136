using SecureConnect.Models;

namespace SecureConnect.Client;

/// <summary>
/// High-level client for querying RabbitMQ queue information via management HTTP API.
/// Provides queue discovery functionality.
/// </summary>
public interface IManagementServiceClient : IDisposable
{
    /// <summary>
    /// Gets information about all queues in the specified virtual host.
    /// </summary>
    /// <param name="vhost">The virtual host name (URL-encoded or plain).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>List of queue information.</returns>
    /// <exception cref="SecureConnectException">Thrown when the request fails.</exception>
    Task<IReadOnlyList<QueueInfo>> GetQueuesAsync(
        string vhost,
        CancellationToken cancellationToken = default);
}
