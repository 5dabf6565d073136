using SecureConnect.Models;

namespace SecureConnect.Client;

/// <summary>
/// Defines the direction capabilities of one message channel.
/// </summary>
public enum MessageChannelDirection
{
    /// <summary>
    /// Channel can only publish messages.
    /// </summary>
    SendOnly,

    /// <summary>
    /// Channel can only consume messages.
    /// </summary>
    ReceiveOnly,

    /// <summary>
    /// Channel can publish and consume using one RabbitMQ connection.
    /// </summary>
    SendReceive
}

/// <summary>
/// Client for publishing and subscribing to messages.
/// </summary>
public interface IMessageClient : IDisposable
{
    /// <summary>
    /// Occurs when the connection state changes.
    /// </summary>
    event EventHandler<bool> ConnectionStateChanged;

    /// <summary>
    /// Gets whether the client is currently connected.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Connects the client to the server.
    /// </summary>
    /// <returns>True if connection was successful.</returns>
    bool Connect();

    /// <summary>
    /// Disconnects the client from the server.
    /// </summary>
    void Disconnect();

    /// <summary>
    /// Publishes a message with the specified routing key.
    /// </summary>
    Task PublishAsync(string routingKey, byte[] data, string? messageId = null, TimeSpan? ttl = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Publishes a string message with the specified routing key.
    /// </summary>
    Task PublishAsync(string routingKey, string message, string? messageId = null, TimeSpan? ttl = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Publishes an object as JSON with the specified routing key.
    /// </summary>
    Task PublishAsync<T>(string routingKey, T data, string? messageId = null, TimeSpan? ttl = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Subscribes to messages from the specified queue.
    /// </summary>
    Task SubscribeAsync(string queueName, Action<byte[]> messageHandler, CancellationToken cancellationToken = default);

    /// <summary>
    /// Subscribes to messages from the specified queue with string deserialization.
    /// </summary>
    Task SubscribeAsync(string queueName, Action<string> messageHandler, CancellationToken cancellationToken = default);

    /// <summary>
    /// Subscribes to messages from the specified queue with JSON deserialization.
    /// </summary>
    Task SubscribeAsync<T>(string queueName, Action<T> messageHandler, CancellationToken cancellationToken = default);

    /// <summary>
    /// Subscribes to messages from the specified exchange and routing key.
    /// </summary>
    Task SubscribeWithRoutingKeyAsync(string exchangeName, string routingKey, Action<byte[]> messageHandler, CancellationToken cancellationToken = default);

    /// <summary>
    /// Subscribes to messages from the specified exchange and routing key with string deserialization.
    /// </summary>
    Task SubscribeWithRoutingKeyAsync(string exchangeName, string routingKey, Action<string> messageHandler, CancellationToken cancellationToken = default);

    /// <summary>
    /// Subscribes to messages from the specified exchange and routing key with JSON deserialization.
    /// </summary>
    Task SubscribeWithRoutingKeyAsync<T>(string exchangeName, string routingKey, Action<T> messageHandler, CancellationToken cancellationToken = default);
}
