/*
 * Contract for the transport behind a message channel: it starts from MessageChannelOptions,
 * publishes raw bytes to an exchange under a routing key, and reports incoming messages and
 * connection changes through events.
 */
using SecureConnect.Client;

namespace SecureConnect.Core;

internal interface IMessageChannelTransport : IDisposable
{
    event EventHandler<bool>? ConnectionStateChanged;

    event EventHandler<MessageReceivedEventArgs>? MessageReceived;

    bool IsConnected { get; }

    Task StartAsync(MessageChannelOptions options, CancellationToken cancellationToken = default);

    Task PublishAsync(string exchangeName, string routingKey, byte[] body, CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);
}
