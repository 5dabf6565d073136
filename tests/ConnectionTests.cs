/*
 * Checks the connection manager against the local broker, and checks how the factory builder maps
 * settings to connection options without connecting.
 */
using SecureConnect.Configuration;
using SecureConnect.Core;

namespace SecureConnect.Tests;

public class ConnectionTests
{
    [Fact]
    public async Task ConnectionManagerConnectsCreatesChannelsAndDisconnects()
    {
        using var manager = new ConnectionManager(Broker.NewConfig());
        // Before ConnectAsync there is no connection to hand out.
        Assert.Throws<InvalidOperationException>(() => manager.GetConnection());

        await manager.ConnectAsync();
        Assert.True(manager.IsConnected);
        await using (var channel = await manager.CreateChannelAsync())
            Assert.True(channel.IsOpen);

        await manager.DisconnectAsync();
        Assert.False(manager.IsConnected);
        // After a disconnect, creating a channel fails rather than reconnecting.
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.CreateChannelAsync());
    }

    [Fact]
    public async Task FactoryUsesClassicCredentialsAndTlsOffThePlainPort()
    {
        var options = new SecureConnectOptions { AppName = "My App" };
        var plain = await new ConnectionFactoryBuilder(new RabbitMQConfig(), options, connectionRole: "client").BuildAsync();
        Assert.False(plain.Ssl.Enabled);
        Assert.Equal("guest", plain.UserName);
        // "My App" becomes "my-app.client": lowercased, the space replaced by a hyphen, and the
        // role appended after a dot.
        Assert.Equal("my-app.client", plain.ClientProvidedName);

        var tls = await new ConnectionFactoryBuilder(new RabbitMQConfig { HostName = "broker.test", Port = 5671 }).BuildAsync();
        // Port 5671 switches TLS on, using the host name as the certificate server name.
        Assert.True(tls.Ssl.Enabled);
        Assert.Equal("broker.test", tls.Ssl.ServerName);

        var noVhost = new ConnectionFactoryBuilder(new RabbitMQConfig { VirtualHost = " " });
        // A whitespace-only virtual host is rejected when the factory is built.
        await Assert.ThrowsAsync<InvalidOperationException>(() => noVhost.BuildAsync());
    }
}
