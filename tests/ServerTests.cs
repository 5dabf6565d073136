/*
 * Runs command servers against a live broker. One server is built and started by hand to check its
 * running state and its refusal of a second start. The same test watches that server's queue
 * lifetime through passive declares from a separate connection. Another server is started through
 * the broker helper to check a registered command, an unknown one, chunked and binary bodies, and
 * the legacy RPC client.
 */
using System.Security.Cryptography;
using System.Text;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;
using SecureConnect.Client;
using SecureConnect.Configuration;
using SecureConnect.Server;
using SecureConnect.Server.Handlers;

namespace SecureConnect.Tests;

public class ServerTests
{
    [Fact]
    public async Task TheServerConsumesItsQueueUntilStopped()
    {
        var config = Broker.NewConfig();
        var server = new ServerBuilder(config).WithPingHandler().Build();
        var factory = new ConnectionFactory { HostName = config.HostName };
        await using var connection = await factory.CreateConnectionAsync();
        // A passive declare of the server's queue is expected to fail, which closes that channel,
        // so each probe opens its own. The AMQP reply code tells why: 405 (resource locked) while
        // another connection holds the exclusive queue, and 404 (not found) once it is gone.
        async Task<ushort> DeclareFailureAsync()
        {
            await using var channel = await connection.CreateChannelAsync();
            var failure = await Assert.ThrowsAsync<OperationInterruptedException>(() => channel.QueueDeclarePassiveAsync(config.QueueName));
            return failure.ShutdownReason!.ReplyCode;
        }

        await server.StartAsync();
        Assert.True(server.IsRunning);
        // A second start while the server runs is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => server.StartAsync());
        using (var health = await HealthServiceClient.CreateAsync(config))
            Assert.True((await health.PingAsync()).Success);
        // The queue is the server's own (exclusive to its connection) while it runs, and gone once it stops.
        Assert.Equal(405, await DeclareFailureAsync());

        await server.StopAsync();
        Assert.False(server.IsRunning);
        Assert.Equal(404, await DeclareFailureAsync());
    }

    [Fact]
    public async Task ARegisteredCommandAnswersAndAnUnknownOneIsRefused()
    {
        var config = Broker.NewConfig();
        // PingHandler echoes its body in chunks, so it serves as a custom ECHO command.
        using var server = await Broker.StartAsync(config, b => b.RegisterHandler("ECHO", new PingHandler().HandleAsync));
        using var client = await SecureConnectClient.CreateAsync(config);

        // Lowercase echo still reaches the ECHO handler, so the command word is matched without
        // regard to case, and only the text after the space comes back.
        Assert.Equal("hello there", Encoding.UTF8.GetString(await client.SendTextAsync(config.QueueName, "echo hello there")));
        Assert.Equal("Unknown command", Encoding.UTF8.GetString(await client.SendTextAsync(config.QueueName, "NOPE hello")));
        Assert.Equal("bytes", Encoding.UTF8.GetString(await client.SendAsync(config.QueueName, Encoding.UTF8.GetBytes("ECHO bytes"))));

        // 15000 random bytes encode to 20000 Base64 characters, giving a large text body for the
        // chunked send.
        var large = Convert.ToBase64String(RandomNumberGenerator.GetBytes(15000));
        var echoed = await client.SendChunkedAsync(config.QueueName, Encoding.UTF8.GetBytes("ECHO " + large));
        Assert.Equal(large, Encoding.UTF8.GetString(echoed));
        // Bytes that are not UTF-8 travel unchanged.
        byte[] binary = [0xFF, 0x00, 0xC3, 0x28, 0x80];
        // The collection expression joins the ECHO prefix bytes and the raw bytes, and the reply
        // must equal the raw bytes exactly.
        Assert.Equal(binary, await client.SendChunkedAsync(config.QueueName, [.. "ECHO "u8, .. binary]));

#pragma warning disable CS0618 // the legacy constructor is the case here
        using var legacy = new RpcClient(config, new SecureConnectOptions { DefaultTimeoutMs = 5000 });
#pragma warning restore CS0618
        Assert.Equal("the old way", Encoding.UTF8.GetString(await legacy.CallAsync(config.QueueName, "ECHO the old way")));
    }
}
