/*
 * Drives the messaging clients against a live broker. MessageClient publishers and a subscriber
 * are tried over the direct and topic exchanges, and a subscriber also reads a queue declared
 * straight through RabbitMQ.Client. A pair of one-way MessageChannel objects is also tested.
 * Deliveries land in a BlockingCollection or a TaskCompletionSource that the test waits on with a
 * time bound. Each routing key and queue name carries a fresh GUID, so parallel or repeated runs
 * do not see each other's messages.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using RabbitMQ.Client;
using SecureConnect.Client;
using SecureConnect.Configuration;

namespace SecureConnect.Tests;

public class MessagingTests
{
    private record Order(int Id, string Item);

    /// <summary>
    /// Polls for up to 50 rounds: each round optionally runs retry (a publish, in these tests),
    /// then drains received with takes that wait up to 200 ms each, and returns the first matching
    /// message. Messages that do not match are discarded. With no message arriving, the wait is
    /// about 50 × 200 ms = 10 s before TimeoutException.
    /// </summary>
    private static async Task<string> TakeAsync(BlockingCollection<string> received, Func<string, bool> match, Func<Task>? retry = null)
    {
        for (var i = 0; i < 50; i++)
        {
            if (retry != null)
                await retry();
            while (received.TryTake(out var message, 200))
                if (match(message))
                    return message;
        }
        throw new TimeoutException("No matching message arrived");
    }

    [Fact]
    public async Task PublishedTextAndJsonReachASubscriberOfTheRoutingKey()
    {
        var config = Broker.NewConfig();
        var key = "tests.key." + Guid.NewGuid().ToString("N");
        using var subscriber = new MessageClient(config);
        using var publisher = new MessageClient(config);
        // Every ConnectionStateChanged value is recorded; after Connect the list must hold exactly
        // one true, so a single connect raises the event once.
        var states = new List<bool>();
        subscriber.ConnectionStateChanged += (_, connected) => states.Add(connected);

        Assert.True(subscriber.Connect());
        Assert.Equal(new[] { true }, states);
        // An empty routing key is rejected with ArgumentException, and a client pointed at port 1
        // fails its publish with exactly InvalidOperationException, since ThrowsAsync does not
        // accept derived types.
        await Assert.ThrowsAsync<ArgumentException>(() => publisher.PublishAsync("", "lost"));
        using (var unreachable = new MessageClient(new RabbitMQConfig { Port = 1 }))
            await Assert.ThrowsAsync<InvalidOperationException>(() => unreachable.PublishAsync(key, "lost"));

        var received = new BlockingCollection<string>();
        using var stop = new CancellationTokenSource();
        // The subscription runs as a task until stop is cancelled; it is awaited at the end so any
        // failure inside it surfaces in the test.
        var subscription = subscriber.SubscribeWithRoutingKeyAsync("amq.direct", key, (string message) => received.Add(message), stop.Token);

        // Sent again until the binding is in place.
        await TakeAsync(received, m => m == "hello", () => publisher.PublishAsync(key, "hello"));
        // A record payload is expected to arrive as JSON text, picked out by its leading brace and
        // deserialized back into an equal record.
        await publisher.PublishAsync(key, new Order(7, "tea"));
        var json = await TakeAsync(received, m => m.StartsWith('{'));
        Assert.Equal(new Order(7, "tea"), JsonSerializer.Deserialize<Order>(json));

        // A configured exchange is where the publisher publishes.
        var topicConfig = Broker.NewConfig();
        topicConfig.ExchangeName = "amq.topic";
        var topicKey = key + ".topic";
        using var topicPublisher = new MessageClient(topicConfig);
        // Both subscriptions feed the same collection, so TakeAsync's match on the text is what
        // tells the topic delivery apart.
        var topicSubscription = subscriber.SubscribeWithRoutingKeyAsync("amq.topic", topicKey, (string message) => received.Add(message), stop.Token);
        await TakeAsync(received, m => m == "on topic", () => topicPublisher.PublishAsync(topicKey, "on topic"));

        stop.Cancel();
        await subscription;
        await topicSubscription;
    }

    [Fact]
    public async Task SubscribeDeliversTheMessagesOfTheNamedQueue()
    {
        var config = Broker.NewConfig();
        var queue = "tests.orders." + Guid.NewGuid().ToString("N");
        // The queue is declared non-exclusive and non-auto-delete through a separate raw
        // connection, so it outlives the MessageClients and is deleted in the finally block.
        var factory = new ConnectionFactory { HostName = config.HostName };
        await using var connection = await factory.CreateConnectionAsync();
        await using var channel = await connection.CreateChannelAsync();
        await channel.QueueDeclareAsync(queue, durable: false, exclusive: false, autoDelete: false);
        await channel.QueueBindAsync(queue, "amq.direct", queue);
        try
        {
            using var subscriber = new MessageClient(config);
            using var publisher = new MessageClient(config);
            // The message is published before any subscriber exists, so it has to wait in the
            // already declared queue.
            await publisher.PublishAsync(queue, "order-1");

            var received = new BlockingCollection<string>();
            using var stop = new CancellationTokenSource();
            var subscription = subscriber.SubscribeAsync(queue, (string message) => received.Add(message), stop.Token);

            Assert.Equal("order-1", await TakeAsync(received, _ => true));
            stop.Cancel();
            await subscription;

            // A cancelled subscription takes no more: the next message waits in the queue.
            await publisher.PublishAsync(queue, "order-2");
            Assert.False(received.TryTake(out _, 1000));
            // BasicGetAsync returns null on an empty queue, so a non-null result shows order-2 is
            // still there; autoAck removes it before the queue is deleted.
            Assert.NotNull(await channel.BasicGetAsync(queue, autoAck: true));
        }
        finally
        {
            await channel.QueueDeleteAsync(queue);
        }
    }

    [Fact]
    public async Task ASendOnlyChannelReachesAReceiveOnlyChannel()
    {
        var config = Broker.NewConfig();
        var key = "tests.channel." + Guid.NewGuid().ToString("N");
        var receiverOptions = new MessageChannelOptions { Direction = MessageChannelDirection.ReceiveOnly, SubscriptionRoutingKeys = new[] { key } };
        using var receiver = new MessageChannel(config, receiverOptions);
        using var sender = new MessageChannel(config, new MessageChannelOptions { Direction = MessageChannelDirection.SendOnly, PublishRoutingKey = key });
        // RunContinuationsAsynchronously keeps the test's continuation off the thread that raises
        // MessageReceived, and TrySetResult ignores any later deliveries.
        var arrived = new TaskCompletionSource<MessageReceivedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        receiver.MessageReceived += (_, message) => arrived.TrySetResult(message);

        // A failed start leaves nothing open, so a start after the mistake is mended goes through.
        receiverOptions.ExchangeName = "tests.missing." + Guid.NewGuid().ToString("N");
        // Binding to an exchange that does not exist makes the start throw; any exception type is
        // accepted.
        await Assert.ThrowsAnyAsync<Exception>(() => receiver.StartAsync());
        Assert.False(receiver.IsConnected);
        receiverOptions.ExchangeName = "amq.direct";
        await receiver.StartAsync();
        await sender.StartAsync();
        Assert.True(receiver.IsConnected && sender.IsConnected);
        await sender.PublishAsync(Encoding.UTF8.GetBytes("over the channel"));

        var message = await arrived.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(key, message.RoutingKey);
        Assert.Equal("over the channel", Encoding.UTF8.GetString(message.Body));
        // A receive-only channel refuses to publish with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => receiver.PublishAsync(new byte[1]));

        // Options that set subscription keys but neither a direction nor a publish routing key
        // make StartAsync throw ArgumentException and leave the channel disconnected.
        using var noKey = new MessageChannel(config, new MessageChannelOptions { SubscriptionRoutingKeys = new[] { key } });
        await Assert.ThrowsAsync<ArgumentException>(() => noKey.StartAsync());
        Assert.False(noKey.IsConnected);
    }
}
