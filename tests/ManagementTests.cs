/*
 * Starts a ping server and reads its queue back through the management HTTP API with guest
 * credentials, checking the queue's vhost and its exclusive and auto-delete flags. A client with a
 * wrong password is expected to get HttpRequestException.
 */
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

        // Assert.Single with a predicate fails if the server's queue appears zero times or more
        // than once in the listing.
        var queue = Assert.Single(await management.GetQueuesAsync("/"), q => q.Name == config.QueueName);
        Assert.Equal("/", queue.Vhost);
        Assert.True(queue.Exclusive);
        Assert.True(queue.AutoDelete);
        // The vhost may also be given URL-encoded.
        Assert.Single(await management.GetQueuesAsync("%2F"), q => q.Name == config.QueueName);

        using var wrong = new ManagementServiceClient(new ManagementApiOptions { Username = "guest", Password = "wrong" });
        await Assert.ThrowsAsync<HttpRequestException>(() => wrong.GetQueuesAsync("/"));
    }
}
