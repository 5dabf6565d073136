namespace SecureConnect.Client;

/// <summary>
/// A message channel that publishes to one routing key and/or receives from bound routing keys.
/// </summary>
public interface IMessageChannel : IDisposable
{
    /// <summary>
    /// Occurs when the connection state changes.
    /// </summary>
    event EventHandler<bool>? ConnectionStateChanged;

    /// <summary>
    /// Occurs when a message is received.
    /// </summary>
    event EventHandler<MessageReceivedEventArgs>? MessageReceived;

    /// <summary>
    /// Gets whether the channel is connected.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Gets the direction of the channel.
    /// </summary>
    MessageChannelDirection Direction { get; }

    /// <summary>
    /// Validates the options and starts the channel.
    /// </summary>
    Task StartAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Publishes a message with the configured publish routing key.
    /// </summary>
    Task PublishAsync(byte[] body, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stops the channel.
    /// </summary>
    Task StopAsync(CancellationToken cancellationToken = default);
}
