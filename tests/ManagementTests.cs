using SecureConnect.Client;
using SecureConnect.Configuration;

namespace SecureConnect.Tests;

public class ManagementTests
{
    [Fact]
    public async Task QueuesListTheRunningServersQueueAndWrongCredentialsFail()
    {
        var config = Broker.NewConfig();
        using var server = await Broker.StartAsync(config, b => b.WithPingHandler());
        using var management = new ManagementServiceClient(new ManagementApiOptions { Username = "guest", Password = "guest" });

        var queue = Assert.Single(await management.GetQueuesAsync("/"), q => q.Name == config.QueueName);
        Assert.Equal("/", queue.Vhost);
        Assert.True(queue.Exclusive);
        Assert.True(queue.AutoDelete);

        using var wrong = new ManagementServiceClient(new ManagementApiOptions { Username = "guest", Password = "wrong" });
        await Assert.ThrowsAsync<HttpRequestException>(() => wrong.GetQueuesAsync("/"));
    }
}
