/*
 * Starts a server with a ping handler on a fresh broker configuration, then checks that a ping
 * round trip succeeds, reports positive latency and echoes a recent timestamp.
 */
using System.Globalization;
using SecureConnect.Client;

namespace SecureConnect.Tests;

public class HealthTests
{
    [Fact]
    public async Task PingEchoesTheSentText()
    {
        var config = Broker.NewConfig();
        using var server = await Broker.StartAsync(config, b => b.WithPingHandler());
        using var client = await HealthServiceClient.CreateAsync(config);

        var result = await client.PingAsync();

        Assert.True(result.Success, result.ErrorMessage);
        // The echoed text is parsed with an exact millisecond format and the invariant culture, so
        // a reply in any other shape throws here.
        var sent = DateTime.ParseExact(result.Data, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        Assert.InRange(DateTime.Now - sent, TimeSpan.Zero, TimeSpan.FromSeconds(30));
        Assert.True(result.LatencyMs > 0);
    }
}
