/*
 * Connects to RabbitMQ with a factory from ConnectionFactoryBuilder and opens one channel that
 * both publishes and, unless the direction is send-only, consumes. For consuming it declares an
 * exclusive, auto-deleted queue, binds it to the exchange with each subscription key, and raises
 * MessageReceived for each delivery before acking it. PublishAsync needs a started channel.
 * StopAsync cancels the consumer, closes the channel and then the connection, clears the fields
 * and raises ConnectionStateChanged with false; Dispose runs it synchronously.
 */
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using SecureConnect.Client;
using SecureConnect.Configuration;

namespace SecureConnect.Core;

internal sealed class RabbitMqMessageChannelTransport : IMessageChannelTransport, IDisposable
{
    private readonly RabbitMQConfig _config;
    private readonly SecureConnectOptions _options;
    private readonly LicenseOptions? _licenseOptions;
    private IConnection? _connection;
    private IChannel? _channel;
    private string? _consumerTag;
    public event EventHandler<bool>? ConnectionStateChanged;
    public event EventHandler<MessageReceivedEventArgs>? MessageReceived;

    public RabbitMqMessageChannelTransport(RabbitMQConfig config, SecureConnectOptions? options = null, LicenseOptions? licenseOptions = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _options = options ?? new SecureConnectOptions();
        _licenseOptions = licenseOptions;
    }

    /// <summary>
    /// Looks only at the connection, not at whether a channel exists.
    /// </summary>
    public bool IsConnected => _connection?.IsOpen == true;

    public async Task StartAsync(MessageChannelOptions options, CancellationToken cancellationToken = default)
    {
        // A second call while open does nothing, even when given different options.
        if (IsConnected)
        {
            return;
        }

        var factoryBuilder = new ConnectionFactoryBuilder(_config, _options, _licenseOptions, connectionRole: QueueNaming.Channel);
        var factory = await factoryBuilder.BuildAsync(cancellationToken);

        // A failure anywhere after the connection opens closes what was opened, so IsConnected
        // reads false and a later start begins afresh.
        try
        {
            try
            {
                _connection = await factory.CreateConnectionAsync(cancellationToken);
                // If the connection is already closed when returned, the broker's close reason
                // goes into the error.
                if (!_connection.IsOpen)
                {
                    var closeReason = _connection.CloseReason?.ReplyText ?? "Connection was closed by the server before a channel could be created.";
                    throw new InvalidOperationException(
                        $"Connection was rejected by server. Host={factory.HostName}:{factory.Port} VHost={factory.VirtualHost}. Broker message: {closeReason}");
                }

                _channel = await _connection.CreateChannelAsync();
            }
            catch (RabbitMQ.Client.Exceptions.AlreadyClosedException ex)
            {
                // A close seen during channel creation is reported with the same message shape as
                // the check above.
                var brokerReason = ex.ShutdownReason?.ReplyText ?? ex.Message;
                throw new InvalidOperationException(
                    $"Connection was rejected by server. Host={factory.HostName}:{factory.Port} VHost={factory.VirtualHost}. Broker message: {brokerReason}", ex);
            }

            if (options.Direction != MessageChannelDirection.SendOnly)
            {
                var consumerChannel = _channel;
                var queue = await consumerChannel.QueueDeclareAsync(
                    queue: QueueNaming.BuildQueueName(_options.AppName, QueueNaming.Channel),
                    passive: false,
                    durable: false,
                    exclusive: true,
                    autoDelete: true,
                    arguments: null,
                    noWait: false,
                    cancellationToken: cancellationToken);

                // Distinct avoids binding the same routing key twice.
                foreach (var routingKey in options.SubscriptionRoutingKeys.Distinct(StringComparer.Ordinal))
                {
                    await consumerChannel.QueueBindAsync(queue.QueueName, options.ExchangeName, routingKey, cancellationToken: cancellationToken);
                }

                // A prefetch of 0 is replaced with 100 rather than passed on as unlimited.
                await consumerChannel.BasicQosAsync(prefetchSize: 0, prefetchCount: options.PrefetchCount == 0 ? (ushort)100 : options.PrefetchCount, global: false, cancellationToken: cancellationToken);

                var consumer = new AsyncEventingBasicConsumer(consumerChannel);
                consumer.ReceivedAsync += async (_, eventArgs) =>
                {
                    try
                    {
                        // Ack comes only after every handler returns; a throwing handler leads to
                        // a nack with requeue, so the message is delivered again, and the
                        // exception is rethrown.
                        MessageReceived?.Invoke(this, new MessageReceivedEventArgs(eventArgs.RoutingKey, eventArgs.Body.ToArray()));
                        await consumerChannel.BasicAckAsync(eventArgs.DeliveryTag, multiple: false);
                    }
                    catch
                    {
                        await consumerChannel.BasicNackAsync(eventArgs.DeliveryTag, multiple: false, requeue: true);
                        throw;
                    }
                };

                // autoAck is off because the handler above acks or nacks each delivery itself.
                _consumerTag = await consumerChannel.BasicConsumeAsync(queue: queue.QueueName, autoAck: false, consumer: consumer, cancellationToken: cancellationToken);
            }
        }
        catch
        {
            // Cleanup uses CancellationToken.None so a cancelled start token cannot cut it short;
            // it also raises ConnectionStateChanged with false before the rethrow.
            await StopAsync(CancellationToken.None);
            throw;
        }

        // Raised only once the whole setup has succeeded.
        ConnectionStateChanged?.Invoke(this, true);
    }

    public async Task PublishAsync(string exchangeName, string? routingKey, byte[] body, CancellationToken cancellationToken = default)
    {
        if (_channel is null)
        {
            // Thrown before StartAsync or after StopAsync has cleared the channel.
            throw new InvalidOperationException("Message channel has not been started.");
        }

        await _channel.BasicPublishAsync(exchangeName, routingKey, mandatory: false, body: body, cancellationToken: cancellationToken);
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // Snapshots let the finally blocks clear a field only if it still holds the object being
        // closed.
        var channel = _channel;
        var connection = _connection;

        try
        {
            if (channel is not null)
            {
                if (!string.IsNullOrWhiteSpace(_consumerTag))
                {
                    // Each close step waits at most 2000 ms; a step that times out is left
                    // running, and errors from steps are swallowed by the empty catch.
                    await WaitWithTimeoutAsync(channel.BasicCancelAsync(_consumerTag, noWait: false), 2000);
                }

                await WaitWithTimeoutAsync(channel.CloseAsync(cancellationToken), 2000);
            }
        }
        catch
        {
        }
        finally
        {
            if (ReferenceEquals(_channel, channel))
            {
                _channel = null;
            }

            // Disposal runs even when closing failed or timed out.
            channel?.Dispose();
            _consumerTag = null;
        }

        try
        {
            if (connection is not null)
            {
                await WaitWithTimeoutAsync(connection.CloseAsync(cancellationToken), 2000);
            }
        }
        catch
        {
        }
        finally
        {
            if (ReferenceEquals(_connection, connection))
            {
                _connection = null;
            }

            connection?.Dispose();
            // Raised on every stop, including when nothing was connected.
            ConnectionStateChanged?.Invoke(this, false);
        }
    }

    public void Dispose()
    {
        // Blocks the calling thread until StopAsync finishes.
        StopAsync().GetAwaiter().GetResult();
    }

    private static async Task WaitWithTimeoutAsync(Task task, int timeoutMs)
    {
        // WhenAny does not throw for a faulted task; awaiting the task again is what surfaces its
        // exception.
        var completed = await Task.WhenAny(task, Task.Delay(timeoutMs));
        if (ReferenceEquals(completed, task))
        {
            await task;
        }
    }
}
