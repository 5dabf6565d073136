using System;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System.Collections.Generic;
using SecureConnect.Configuration;
using SecureConnect.Core;

namespace SecureConnect.Client
{
    /// <summary>
    /// A client for publish/subscribe message operations with SecureConnect
    /// </summary>
    public class MessageClient : IMessageClient, IDisposable
    {
        private readonly JsonSerializerOptions _jsonOptions;
        private readonly object _subscriptionLock = new();
        private readonly RabbitMQConfig _config;
        private readonly SecureConnectOptions _options;
        private readonly LicenseOptions? _licenseOptions;
        private IConnection? _rabbitConnection;
        private IChannel? _rabbitChannel;
        private bool _isConnected;
        private string _exchangeName = "amq.direct"; // Default exchange for publishing messages

        // Track active subscriptions for cleanup
        private readonly List<(IChannel channel, string consumerTag)> _activeSubscriptions;

        /// <summary>
        /// Event raised when the connection state changes
        /// </summary>
        public event EventHandler<bool>? ConnectionStateChanged;

        /// <summary>
        /// Indicates whether the client is currently connected
        /// </summary>
        public bool IsConnected => _isConnected;

        /// <summary>
        /// Initializes a new instance of the MessageClient class
        /// </summary>
        /// <param name="config">The RabbitMQ configuration</param>
        /// <param name="options">The client options</param>
        public MessageClient(RabbitMQConfig config, SecureConnectOptions? options = null, LicenseOptions? licenseOptions = null)
        {
            // Validate config
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _options = options ?? new SecureConnectOptions();
            _licenseOptions = licenseOptions;

            // Initialize subscription tracking
            _activeSubscriptions = new List<(IChannel, string)>();

            // Configure JSON serializer options
            _jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                WriteIndented = false
            };

            // _isConnected starts false by default
        }

        /// <summary>
        /// Connects to the message broker and prepares for messaging operations
        /// </summary>
        /// <returns>True if connection was successful, false otherwise</returns>
        public bool Connect()
        {
            // Use Task.Run to avoid deadlocks in MAUI WebAssembly context
            var task = Task.Run(async () =>
            {
                return await ConnectInternalAsync();
            });
            task.Wait();
            // Task.Run moves the connect onto the thread pool so the blocking Wait does not hold a
            // captured synchronization context; an exception from the task surfaces wrapped in an
            // AggregateException.
            return task.Result;
        }

        /// <summary>
        /// Disconnects from the message broker
        /// </summary>
        public void Disconnect()
        {
            // Use Task.Run to avoid deadlocks in MAUI WebAssembly context
            Task.Run(async () =>
            {
                await DisconnectInternalAsync();
            }).Wait();
        }

        /// <summary>
        /// Never throws: any failure in building the factory, connecting or declaring the queue is
        /// reported as false and raises ConnectionStateChanged with false.
        /// </summary>
        private async Task<bool> ConnectInternalAsync()
        {
            try
            {
                // Use ConnectionFactoryBuilder to apply license and enforce constraints
                var builder = new ConnectionFactoryBuilder(_config, _options, _licenseOptions, "client");
                // The factory comes from ConnectionFactoryBuilder with the "client" role, so
                // whatever limits it applies are in force before any connection is opened.
                var factory = await builder.BuildAsync();

                // Create a connection
                _rabbitConnection = await factory.CreateConnectionAsync();

                // Create a channel
                _rabbitChannel = await _rabbitConnection.CreateChannelAsync();

                // Create a dedicated queue for this client
                await _rabbitChannel.QueueDeclareAsync(
                    queue: QueueNaming.BuildQueueName(_options.AppName, "client"),
                    durable: false,
                    exclusive: true,
                    autoDelete: true,
                    arguments: null);

                // Prefetch of 100 unacknowledged messages per consumer (prefetch size 0 means no
                // byte limit, global false means per consumer) bounds how much the broker pushes
                // ahead of the handlers.
                await _rabbitChannel.BasicQosAsync(0, 100, false);
                // The connected flag and event are set only after the queue and QoS succeed, so
                // callers never see true for a half-built channel.
                _isConnected = true;
                ConnectionStateChanged?.Invoke(this, _isConnected);
                return true;
            }
            catch (Exception)
            {
                _isConnected = false;
                ConnectionStateChanged?.Invoke(this, _isConnected);
                return false;
            }
        }

        /// <summary>
        /// Closes the channel before the connection; any exception skips the flag reset and event,
        /// so after a failed close IsConnected can still read true.
        /// </summary>
        private async Task DisconnectInternalAsync()
        {
            try
            {
                if (_rabbitChannel != null)
                {
                    await _rabbitChannel.CloseAsync();
                }

                if (_rabbitConnection != null)
                {
                    await _rabbitConnection.CloseAsync();
                }

                _isConnected = false;
                ConnectionStateChanged?.Invoke(this, _isConnected);
            }
            catch
            {
                // Ignore errors during shutdown
            }
        }

        /// <summary>
        /// Publishes a message to a specific routing key
        /// </summary>
        /// <param name="routingKey">The routing key for the message</param>
        /// <param name="data">The message data</param>
        /// <param name="messageId">Optional message ID</param>
        /// <param name="ttl">Time-to-live for the message (default: 60 seconds)</param>
        /// <param name="cancellationToken">Cancellation token</param>
        public async Task PublishAsync(string routingKey, byte[] data, string? messageId = null, TimeSpan? ttl = null, CancellationToken cancellationToken = default)
        {
            // Checked before any connect attempt so an invalid key never opens a connection.
            if (string.IsNullOrEmpty(routingKey))
                throw new ArgumentException("Routing key cannot be null or empty", nameof(routingKey));

            // Ensure connection is established
            if (_rabbitChannel == null || !_isConnected)
            {
                // A failed connect throws rather than dropping the message.
                if (!await ConnectInternalAsync())
                    throw new InvalidOperationException("Failed to establish connection");
            }

            if (_rabbitChannel != null)
            {
                // Expiration is a string of whole milliseconds per the AMQP per-message TTL; the
                // default 60 seconds becomes "60000", and fractions are truncated by the int cast,
                // e.g. 1.5 ms becomes "1".
                var properties = new BasicProperties
                {
                    Expiration = ((int)(ttl ?? TimeSpan.FromSeconds(60)).TotalMilliseconds).ToString()
                };

                if (!string.IsNullOrEmpty(messageId))
                {
                    properties.MessageId = messageId;
                }

                // Use the configured exchange name
                await _rabbitChannel.BasicPublishAsync(
                    exchange: string.IsNullOrEmpty(_config.ExchangeName) ? _exchangeName : _config.ExchangeName,
                    routingKey: routingKey,
                    mandatory: false,
                    basicProperties: properties,
                    body: data,
                    cancellationToken: cancellationToken);
            }
        }

        /// <summary>
        /// Publishes a text message to a specific routing key
        /// </summary>
        /// <param name="routingKey">The routing key for the message</param>
        /// <param name="message">The message as a string</param>
        /// <param name="messageId">Optional message ID</param>
        /// <param name="ttl">Time-to-live for the message (default: 60 seconds)</param>
        /// <param name="cancellationToken">Cancellation token</param>
        public async Task PublishAsync(string routingKey, string message, string? messageId = null, TimeSpan? ttl = null, CancellationToken cancellationToken = default)
        {
            // A null message throws ArgumentNullException from the encoder before the routing-key
            // check runs.
            var data = Encoding.UTF8.GetBytes(message);
            await PublishAsync(routingKey, data, messageId, ttl, cancellationToken);
        }

        /// <summary>
        /// Publishes a JSON object to a specific routing key
        /// </summary>
        /// <typeparam name="T">Type of the object to serialize</typeparam>
        /// <param name="routingKey">The routing key for the message</param>
        /// <param name="data">The object to serialize to JSON</param>
        /// <param name="messageId">Optional message ID</param>
        /// <param name="ttl">Time-to-live for the message (default: 60 seconds)</param>
        /// <param name="cancellationToken">Cancellation token</param>
        public async Task PublishAsync<T>(string routingKey, T data, string? messageId = null, TimeSpan? ttl = null, CancellationToken cancellationToken = default)
        {
            // Serialized with the shared options: camelCase is not applied and output is compact
            // because WriteIndented is false.
            string jsonData = JsonSerializer.Serialize(data, _jsonOptions);
            await PublishAsync(routingKey, jsonData, messageId, ttl, cancellationToken);
        }

        /// <summary>
        /// Subscribes to messages from a specific queue (legacy method for backward compatibility)
        /// </summary>
        /// <param name="queueName">The name of the queue to subscribe to</param>
        /// <param name="messageHandler">Handler function for received messages</param>
        /// <param name="cancellationToken">Cancellation token</param>
        public async Task SubscribeAsync(string queueName, Action<byte[]> messageHandler, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(queueName))
                throw new ArgumentException("Queue name cannot be null or empty", nameof(queueName));

            if (messageHandler == null)
                throw new ArgumentNullException(nameof(messageHandler));

            // Reconnects when the connection is missing or the flag is false; the result is only
            // checked through the null test below.
            if (_rabbitConnection == null || !_isConnected)
            {
                await ConnectInternalAsync();
            }

            if (_rabbitChannel == null || _rabbitConnection == null)
                throw new InvalidOperationException("Failed to establish connection");

            // Create consumer
            var consumer = new AsyncEventingBasicConsumer(_rabbitChannel);
            // Acknowledgement happens only after the handler returns, so a handler that throws
            // leads to a requeue and the same message is delivered again, possibly in a loop.
            consumer.ReceivedAsync += async (sender, ea) =>
            {
                try
                {
                    messageHandler(ea.Body.ToArray());
                    // multiple is true, so this ack also confirms every earlier unacknowledged
                    // delivery on the channel, including ones still being handled elsewhere.
                    await _rabbitChannel.BasicAckAsync(ea.DeliveryTag, true);
                }
                catch (Exception)
                {
                    // requeue is true: the failed message goes back on the queue rather than being
                    // discarded.
                    await _rabbitChannel.BasicNackAsync(ea.DeliveryTag, false, true);
                }
            };

            // Start consuming from the named queue
            string consumerTag = await _rabbitChannel.BasicConsumeAsync(
                queue: queueName,
                autoAck: false,
                consumer: consumer);

            // Track this subscription for cleanup (thread-safe)
            lock (_subscriptionLock)
            {
                // Recorded so Dispose can cancel the consumer; the entry is removed when the
                // monitoring loop ends.
                _activeSubscriptions.Add((_rabbitChannel, consumerTag));
            }

            // Monitor connection
            bool previousState = _isConnected;
            // The method does not return until cancellation; the task stays pending for the life
            // of the subscription while it polls the connection once a second.
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Only transitions raise ConnectionStateChanged, so an unchanged state
                    // produces no repeated events.
                    if (_rabbitConnection.IsOpen != previousState)
                    {
                        _isConnected = _rabbitConnection.IsOpen;
                        previousState = _isConnected;
                        ConnectionStateChanged?.Invoke(this, _isConnected);
                    }
                    // Cancellation ends the loop through the OperationCanceledException caught
                    // below, so cancelling returns normally instead of faulting the task.
                    await Task.Delay(1000, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
            }

            await EndSubscriptionAsync(_rabbitChannel, consumerTag);
        }

        /// <summary>
        /// Subscribes to messages from a specific queue as strings (legacy method for backward compatibility)
        /// </summary>
        /// <param name="queueName">The name of the queue to subscribe to</param>
        /// <param name="messageHandler">Handler function for received messages</param>
        /// <param name="cancellationToken">Cancellation token</param>
        public async Task SubscribeAsync(string queueName, Action<string> messageHandler, CancellationToken cancellationToken = default)
        {
            await SubscribeAsync(queueName, (byte[] data) =>
            {
                string message = Encoding.UTF8.GetString(data);
                messageHandler(message);
            }, cancellationToken);
        }

        /// <summary>
        /// Subscribes to messages from a specific queue and deserializes them as T (legacy method for backward compatibility)
        /// </summary>
        /// <typeparam name="T">Type to deserialize messages to</typeparam>
        /// <param name="queueName">The name of the queue to subscribe to</param>
        /// <param name="messageHandler">Handler function for received messages</param>
        /// <param name="cancellationToken">Cancellation token</param>
        public async Task SubscribeAsync<T>(string queueName, Action<T> messageHandler, CancellationToken cancellationToken = default)
        {
            await SubscribeAsync(queueName, (byte[] data) =>
            {
                // Messages that deserialize to null, such as the JSON literal null, are skipped;
                // invalid JSON throws inside the byte handler and is requeued.
                var message = JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(data), _jsonOptions);
                if (message != null)
                {
                    messageHandler(message);
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Subscribes to messages from a specific exchange and routing key
        /// </summary>
        /// <param name="exchangeName">The exchange name to subscribe to</param>
        /// <param name="routingKey">The routing key to subscribe to</param>
        /// <param name="messageHandler">Handler function for received messages</param>
        /// <param name="cancellationToken">Cancellation token</param>
        public async Task SubscribeWithRoutingKeyAsync(string exchangeName, string routingKey, Action<byte[]> messageHandler, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(exchangeName))
                throw new ArgumentException("Exchange name cannot be null or empty", nameof(exchangeName));

            if (string.IsNullOrEmpty(routingKey))
                throw new ArgumentException("Routing key cannot be null or empty", nameof(routingKey));

            if (messageHandler == null)
                throw new ArgumentNullException(nameof(messageHandler));

            if (_rabbitConnection == null || !_isConnected)
            {
                await ConnectInternalAsync();
            }

            if (_rabbitChannel == null || _rabbitConnection == null)
                throw new InvalidOperationException("Failed to establish connection");

            // Bind the client's queue to the exchange with the specified routing key
            string queueName = _rabbitChannel.CurrentQueue ?? string.Empty;
            await _rabbitChannel.QueueBindAsync(
                queue: queueName,
                exchange: exchangeName,
                routingKey: routingKey,
                arguments: null,
                noWait: false,
                cancellationToken: cancellationToken);

            // Create consumer
            var consumer = new AsyncEventingBasicConsumer(_rabbitChannel);
            consumer.ReceivedAsync += async (sender, ea) =>
            {
                try
                {
                    messageHandler(ea.Body.ToArray());
                    // Same cumulative ack as the queue subscription: multiple is true.
                    await _rabbitChannel.BasicAckAsync(ea.DeliveryTag, true);
                }
                catch (Exception)
                {
                    await _rabbitChannel.BasicNackAsync(ea.DeliveryTag, false, true);
                }
            };

            // Start consuming
            string consumerTag = await _rabbitChannel.BasicConsumeAsync(
                queue: queueName,
                autoAck: false,
                consumer: consumer,
                cancellationToken: cancellationToken);

            // Track this subscription for cleanup (thread-safe)
            lock (_subscriptionLock)
            {
                _activeSubscriptions.Add((_rabbitChannel, consumerTag));
            }

            // Monitor connection
            bool previousState = _isConnected;
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    if (_rabbitConnection.IsOpen != previousState)
                    {
                        _isConnected = _rabbitConnection.IsOpen;
                        previousState = _isConnected;
                        ConnectionStateChanged?.Invoke(this, _isConnected);
                    }
                    await Task.Delay(1000, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
            }

            await EndSubscriptionAsync(_rabbitChannel, consumerTag);
        }

        /// <summary>
        /// Subscribes to messages from a specific exchange and routing key as strings
        /// </summary>
        /// <param name="exchangeName">The exchange name to subscribe to</param>
        /// <param name="routingKey">The routing key to subscribe to</param>
        /// <param name="messageHandler">Handler function for received messages</param>
        /// <param name="cancellationToken">Cancellation token</param>
        public async Task SubscribeWithRoutingKeyAsync(string exchangeName, string routingKey, Action<string> messageHandler, CancellationToken cancellationToken = default)
        {
            await SubscribeWithRoutingKeyAsync(exchangeName, routingKey, (byte[] data) =>
            {
                string message = Encoding.UTF8.GetString(data);
                messageHandler(message);
            }, cancellationToken);
        }

        /// <summary>
        /// Subscribes to messages from a specific exchange and routing key and deserializes them as T
        /// </summary>
        /// <typeparam name="T">Type to deserialize messages to</typeparam>
        /// <param name="exchangeName">The exchange name to subscribe to</param>
        /// <param name="routingKey">The routing key to subscribe to</param>
        /// <param name="messageHandler">Handler function for received messages</param>
        /// <param name="cancellationToken">Cancellation token</param>
        public async Task SubscribeWithRoutingKeyAsync<T>(string exchangeName, string routingKey, Action<T> messageHandler, CancellationToken cancellationToken = default)
        {
            await SubscribeWithRoutingKeyAsync(exchangeName, routingKey, (byte[] data) =>
            {
                var message = JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(data), _jsonOptions);
                if (message != null)
                {
                    messageHandler(message);
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Ends a subscription whose token was cancelled: cancels its consumer, unless Dispose already did
        /// </summary>
        private async Task EndSubscriptionAsync(IChannel channel, string consumerTag)
        {
            lock (_subscriptionLock)
            {
                if (!_activeSubscriptions.Remove((channel, consumerTag)))
                    return;
            }

            try
            {
                await channel.BasicCancelAsync(consumerTag);
            }
            catch
            {
                // The channel may already be closed
            }
        }

        /// <summary>
        /// Cleans up resources when the client is disposed
        /// </summary>
        public void Dispose()
        {
            // Cancel all active subscriptions (thread-safe)
            lock (_subscriptionLock)
            {
                // Cancels each consumer synchronously under the lock; a failure on one
                // subscription does not stop the rest.
                foreach ((IChannel channel, string consumerTag) subscription in _activeSubscriptions)
                {
                    var (channel, consumerTag) = subscription;
                    try
                    {
                        channel.BasicCancelAsync(consumerTag).GetAwaiter().GetResult();
                    }
                    catch
                    {
                        // Ignore errors during disposal
                    }
                }
                _activeSubscriptions.Clear();
            }
            
            // Disconnect runs after the consumers are cancelled so no delivery reaches a handler
            // on a channel that is being closed.
            Disconnect();
        }
    }

    /// <summary>
    /// Event arguments for received messages
    /// </summary>
    public sealed class MessageReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the MessageReceivedEventArgs class
        /// </summary>
        /// <param name="routingKey">The routing key of the received message</param>
        /// <param name="body">The message body as UTF-8 byte array</param>
        public MessageReceivedEventArgs(string routingKey, byte[] body)
        {
            // Whitespace-only routing keys are rejected too, which is stricter than the
            // null-or-empty checks used elsewhere.
            RoutingKey = !string.IsNullOrWhiteSpace(routingKey)
                ? routingKey
                : throw new ArgumentException("Routing key cannot be null or whitespace.", nameof(routingKey));
            Body = body ?? throw new ArgumentNullException(nameof(body));
        }

        /// <summary>
        /// Gets the routing key of the received message
        /// </summary>
        public string RoutingKey { get; }

        /// <summary>
        /// Gets the body of the received message as a UTF-8 byte array
        /// </summary>
        public byte[] Body { get; }
    }
}
