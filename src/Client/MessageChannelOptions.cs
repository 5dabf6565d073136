/*
 * Holds the settings a MessageChannel reads when starting and publishing. The defaults name
 * RabbitMQ's built-in direct exchange but leave both routing-key settings empty, so a default
 * channel fails validation until they are set.
 */
using System;
using System.Collections.Generic;

namespace SecureConnect.Client
{
    public sealed class MessageChannelOptions
    {
        public string ExchangeName { get; set; } = "amq.direct";
        public string PublishRoutingKey { get; set; } = string.Empty;
        public IReadOnlyList<string> SubscriptionRoutingKeys { get; set; } = Array.Empty<string>();
        public ushort PrefetchCount { get; set; } = 100;
        public MessageChannelDirection Direction { get; set; } = MessageChannelDirection.SendReceive;
    }
}
