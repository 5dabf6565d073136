using SecureConnect.Configuration;
using SecureConnect.Server;

namespace SecureConnect.Tests;

/// <summary>
/// The local RabbitMQ broker the tests talk to (localhost:5672, guest/guest, the defaults of RabbitMQConfig).
/// </summary>
internal static class Broker
{
    /// <summary>
    /// A configuration for the local broker with a queue name of its own, so tests do not share a server queue.
    /// </summary>
    public static RabbitMQConfig NewConfig() => new() { QueueName = "tests." + Guid.NewGuid().ToString("N") };

    /// <summary>
    /// Builds a server with the given builder steps and starts it.
    /// </summary>
    public static async Task<ISecureConnectServer> StartAsync(RabbitMQConfig config, Func<ServerBuilder, ServerBuilder> configure)
    {
        var server = configure(new ServerBuilder(config)).Build();
        await server.StartAsync();
        return server;
    }
}
