/*
 * Exposes a publish-and-subscribe channel over a transport, which by default is a RabbitMQ
 * transport built from the broker config. StartAsync checks the options before starting the
 * transport, and PublishAsync repeats the publish-side checks on each call. The transport's
 * connection and message events are re-raised from this class, so callers subscribe only here.
 * StopAsync and Dispose go straight to the transport.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SecureConnect.Configuration;
using SecureConnect.Core;

namespace SecureConnect.Client
{
    public class MessageChannel : IMessageChannel
    {
        private readonly MessageChannelOptions _channelOptions;
        private readonly IMessageChannelTransport _transport;
        
        // Event definitions
        public event EventHandler<bool>? ConnectionStateChanged;
        public event EventHandler<MessageReceivedEventArgs>? MessageReceived;

        /// <summary>
        /// A null config or null channel options throws before any transport is created, because
        /// the throw expressions run while the arguments to the internal constructor are built.
        /// </summary>
        public MessageChannel(
            RabbitMQConfig config,
            MessageChannelOptions channelOptions,
            SecureConnectOptions? options = null,
            LicenseOptions? licenseOptions = null)
            : this(channelOptions ?? throw new ArgumentNullException(nameof(channelOptions)),
                new RabbitMqMessageChannelTransport(config ?? throw new ArgumentNullException(nameof(config)), options, licenseOptions))
        {
        }

        internal MessageChannel(MessageChannelOptions channelOptions, IMessageChannelTransport transport)
        {
            _channelOptions = channelOptions ?? throw new ArgumentNullException(nameof(channelOptions));
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));

            // These handlers look up this class's events when they are raised, so subscribers
            // added after construction still receive transport events. The sender is passed on
            // exactly as the transport gave it.
            _transport.ConnectionStateChanged += (sender, isConnected) => ConnectionStateChanged?.Invoke(sender, isConnected);
            _transport.MessageReceived += (sender, args) => MessageReceived?.Invoke(sender, args);
        }

        public bool IsConnected => _transport.IsConnected;

        public MessageChannelDirection Direction => _channelOptions.Direction;

        public async Task StartAsync(CancellationToken cancellationToken = default)
        {
            ValidateOptions();
            await _transport.StartAsync(_channelOptions, cancellationToken);
        }

        /// <summary>
        /// These checks run on every publish, whether or not StartAsync has run. A ReceiveOnly
        /// channel or a blank routing key fails here before anything reaches the transport.
        /// </summary>
        public async Task PublishAsync(byte[] body, CancellationToken cancellationToken = default)
        {
            if (body == null)
                throw new ArgumentNullException(nameof(body));

            if (_channelOptions.Direction == MessageChannelDirection.ReceiveOnly)
                throw new InvalidOperationException("Cannot publish on a receive-only channel.");

            if (string.IsNullOrWhiteSpace(_channelOptions.PublishRoutingKey))
                throw new InvalidOperationException("PublishRoutingKey must be configured for publishing.");

            await _transport.PublishAsync(_channelOptions.ExchangeName, _channelOptions.PublishRoutingKey, body, cancellationToken);
        }

        public async Task StopAsync(CancellationToken cancellationToken = default)
        {
            await _transport.StopAsync(cancellationToken);
        }

        public void Dispose()
        {
            _transport.Dispose();
        }

        /// <summary>
        /// Direction decides which keys are required: SendOnly needs only PublishRoutingKey,
        /// ReceiveOnly needs at least one subscription key, and SendReceive needs both. For
        /// example, the default options (SendReceive with both keys empty) fail on
        /// PublishRoutingKey first.
        /// </summary>
        private void ValidateOptions()
        {
            if (string.IsNullOrWhiteSpace(_channelOptions.ExchangeName))
            {
                throw new ArgumentException("ExchangeName cannot be null or whitespace.", nameof(MessageChannelOptions.ExchangeName));
            }

            if (_channelOptions.Direction != MessageChannelDirection.ReceiveOnly && string.IsNullOrWhiteSpace(_channelOptions.PublishRoutingKey))
            {
                throw new ArgumentException("PublishRoutingKey must be set for send-capable channels.", nameof(MessageChannelOptions.PublishRoutingKey));
            }

            if (_channelOptions.Direction != MessageChannelDirection.SendOnly && _channelOptions.SubscriptionRoutingKeys.Count == 0)
            {
                throw new ArgumentException("SubscriptionRoutingKeys must contain at least one entry for receive-capable channels.", nameof(MessageChannelOptions.SubscriptionRoutingKeys));
            }
        }
    }
}
