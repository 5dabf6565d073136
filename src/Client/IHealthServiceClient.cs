using SecureConnect.Models;

namespace SecureConnect.Client;

/// <summary>
/// High-level client for the SecureConnect health service.
/// Provides ping/health check functionality.
/// </summary>
public interface IHealthServiceClient : IDisposable
{
    /// <summary>
    /// Pings the server to check if it's alive.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The ping response.</returns>
    /// <exception cref="SecureConnectException">Thrown when the ping fails.</exception>
    Task<PingResult> PingAsync(CancellationToken cancellationToken = default);
}
