using RabbitMQ.Client;

namespace SecureConnect.Core;

/// <summary>
/// Manages one RabbitMQ connection and the channels created on it.
/// </summary>
public interface IConnectionManager
{
    /// <summary>
    /// Gets whether the connection is open.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Opens the connection if it is not open yet.
    /// </summary>
    Task ConnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Closes the connection.
    /// </summary>
    Task DisconnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the open connection.
    /// </summary>
    IConnection GetConnection();

    /// <summary>
    /// Creates a channel on the open connection.
    /// </summary>
    Task<IChannel> CreateChannelAsync(CancellationToken cancellationToken = default);
}
