/*
 * Covers the licence-based connection path: file, in-memory and callback providers, the rejection
 * of configs with no credentials and no licence, the builder that turns a licence payload into
 * connection factory settings, and the credentials provider that caches the token until it nears
 * expiry. The final test connects with a locally built token and also checks that a licence loaded
 * asynchronously does not deadlock a connect started under a context that drops posted work.
 */
using System.Buffers.Text;
using System.Text;
using RabbitMQ.Client.Exceptions;
using SecureConnect.Client;
using SecureConnect.Configuration;
using SecureConnect.Core;
using SecureConnect.Models;

namespace SecureConnect.Tests;

/// <summary>
/// The licence path stays behind the broker's check: the tokens here are JWT-shaped but signed by nobody,
/// so the broker refuses them.
/// </summary>
public class LicenseTests
{
    /// <summary>
    /// The middle segment is the base64url form of a JSON object holding only exp, the Unix seconds
    /// of now plus expiresIn; for one hour that is now plus 3600. The other two segments are fixed.
    /// </summary>
    private static string Token(TimeSpan expiresIn) =>
        "e30." + Base64Url.EncodeToString(Encoding.UTF8.GetBytes($"{{\"exp\":{DateTimeOffset.UtcNow.Add(expiresIn).ToUnixTimeSeconds()}}}")) + ".unsigned";

    /// <summary>
    /// Endpoint values are fixed, so the payloads the tests build differ only in their token.
    /// </summary>
    private static LicensePayload Payload(string token) =>
        new() { ServerAddress = "localhost", Port = 5672, VirtualHost = "/", Token = token };

    /// <summary>
    /// Counts how often the credentials provider asks for the licence.
    /// </summary>
    private sealed class CountingProvider(LicensePayload payload) : ILicenseProvider
    {
        public int Calls { get; private set; }

        public Task<LicensePayload> GetLicenseAsync(CancellationToken cancellationToken = default)
        {
            Calls++;
            return Task.FromResult(payload);
        }

        public TimeSpan? GetTokenValidityDuration() => null;
    }

    /// <summary>
    /// The context of a single thread that is blocked in the call under test: what is posted to it never runs.
    /// </summary>
    private sealed class BlockedThreadContext : SynchronizationContext
    {
        /// <summary>
        /// Since posted callbacks are discarded, a continuation captured on this context is lost,
        /// and the Join further down only succeeds if ConnectAsync returns without needing to
        /// resume here.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) { }
    }

    [Fact]
    public async Task FileProviderReadsThePayloadFileAndCachesIt()
    {
        var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        // The keys are written in mixed case, so the provider is expected to match property names
        // case-insensitively.
        File.WriteAllText(path, "{\"serveraddress\":\"broker.test\",\"PORT\":5671,\"virtualHost\":\"vh\",\"token\":\"first\"}");
        try
        {
            var provider = new FileLicenseProvider(path);
            var payload = await provider.GetLicenseAsync();
            Assert.Equal(("broker.test", 5671, "vh", "first"), (payload.ServerAddress, payload.Port, payload.VirtualHost, payload.Token));

            // The file now holds only a token, yet the cached payload from the first read is
            // returned until ClearCache forces a fresh read.
            File.WriteAllText(path, "{\"Token\":\"second\"}");
            Assert.Equal("first", (await provider.GetLicenseAsync()).Token);
            provider.ClearCache();
            Assert.Equal("second", (await provider.GetLicenseAsync()).Token);
        }
        finally
        {
            File.Delete(path);
        }

        // With the file deleted, loading through a new provider surfaces as FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => new FileLicenseProvider(path).GetLicenseAsync());
    }

    [Fact]
    public async Task ValidatorRequiresCredentialsAndThePayloadOverridesTheEndpoint()
    {
        // Empty user name and password with no licence is refused by both the validator and the
        // builder; a LicenseOptions without a provider does not count as a licence.
        var noCredentials = new RabbitMQConfig { UserName = "", Password = "" };
        Assert.Throws<InvalidOperationException>(() => ConfigurationValidator.ValidateAuthMode(noCredentials, null));
        Assert.Throws<InvalidOperationException>(() => new ConnectionFactoryBuilder(noCredentials, licenseOptions: new LicenseOptions()));

        var payload = new LicensePayload { ServerAddress = "broker.test", Port = 5671, VirtualHost = "licensed", Token = Token(TimeSpan.FromHours(1)) };
        var options = new LicenseOptions { Provider = new InMemoryLicenseProvider(payload) };
        // With a provider set, the same credential-less config builds, and the payload replaces
        // the config's endpoint and credentials.
        var factory = await new ConnectionFactoryBuilder(noCredentials, licenseOptions: options).BuildAsync();

        Assert.Equal(("broker.test", 5671, "licensed"), (factory.HostName, factory.Port, factory.VirtualHost));
        Assert.Equal(("oauth2", payload.Token), (factory.UserName, factory.Password));
        Assert.True(factory.Ssl.Enabled);
        Assert.IsType<LicenseCredentialsProvider>(factory.CredentialsProvider);
    }

    [Fact]
    public async Task CredentialsAreCachedUntilTheTokenNearsExpiry()
    {
        var lasting = new CountingProvider(Payload(Token(TimeSpan.FromHours(1))));
        var credentials = new LicenseCredentialsProvider(lasting, new LicenseOptions());
        var first = await credentials.GetCredentialsAsync(default);
        var second = await credentials.GetCredentialsAsync(default);
        Assert.Equal(1, lasting.Calls);
        Assert.Equal(("oauth2", first.Password), (second.UserName, second.Password));
        // The lower bound of 59 minutes leaves room for the seconds that pass between building the
        // one-hour token and reading ValidUntil.
        Assert.InRange(first.ValidUntil!.Value, TimeSpan.FromMinutes(59), TimeSpan.FromHours(1));

        // A 60-second token under a 300-second refresh threshold is already inside the refresh
        // window (60 < 300), so each of the two requests fetches the licence again and the count
        // reaches 2.
        var expiring = new CountingProvider(Payload(Token(TimeSpan.FromSeconds(60))));
        credentials = new LicenseCredentialsProvider(expiring, new LicenseOptions { RefreshThresholdSeconds = 300 });
        await credentials.GetCredentialsAsync(default);
        await credentials.GetCredentialsAsync(default);
        Assert.Equal(2, expiring.Calls);
    }

    [Fact]
    public async Task ProvidersTellTheTokensValidityAndANearExpiryIsRefreshed()
    {
        // Validity comes from the token's exp: about one hour for a fresh token, negative once
        // expired, and null when the token has no JWT shape to read.
        Assert.InRange(new InMemoryLicenseProvider(Payload(Token(TimeSpan.FromHours(1)))).GetTokenValidityDuration()!.Value, TimeSpan.FromMinutes(59), TimeSpan.FromHours(1));
        Assert.True(new InMemoryLicenseProvider(Payload(Token(TimeSpan.FromHours(-1)))).GetTokenValidityDuration() < TimeSpan.Zero);
        Assert.Null(new InMemoryLicenseProvider(Payload("not-a-jwt")).GetTokenValidityDuration());

        var calls = 0;
        // The callback hands out a 30-second token, and the test expects the builder to end up
        // with the RefreshCallback's payload, whose host is refreshed.test.
        var callback = new CallbackLicenseProvider(_ => { calls++; return Task.FromResult(Payload(Token(TimeSpan.FromSeconds(30)))); });
        var options = new LicenseOptions
        {
            Provider = callback,
            RefreshCallback = (_, _) => Task.FromResult(new LicensePayload { ServerAddress = "refreshed.test", Port = 5672, VirtualHost = "/", Token = Token(TimeSpan.FromHours(1)) })
        };
        var factory = await new ConnectionFactoryBuilder(new RabbitMQConfig(), licenseOptions: options).BuildAsync();

        Assert.Equal("refreshed.test", factory.HostName);
        // A count of 1 after the build plus this direct call means the callback ran only once
        // across both.
        await callback.GetLicenseAsync();
        Assert.Equal(1, calls);
    }

    [Fact]
    public async Task TheBrokerRefusesAClientWithoutAValidLicence()
    {
        var options = new LicenseOptions { Provider = new InMemoryLicenseProvider(Payload(Token(TimeSpan.FromHours(1)))) };

        // The test broker refuses the unsigned token during the connect; the refusal surfaces as
        // BrokerUnreachableException with the authentication failure as its inner exception.
        var refused = await Assert.ThrowsAsync<BrokerUnreachableException>(() => SecureConnectClient.CreateAsync(Broker.NewConfig(), licenseOptions: options));
        Assert.IsType<AuthenticationFailureException>(refused.InnerException);

        // A licence loaded asynchronously does not hang a connect made from a single-threaded context.
        var slowOptions = new LicenseOptions { Provider = new CallbackLicenseProvider(async _ => { await Task.Delay(10); return Payload(Token(TimeSpan.FromHours(1))); }) };
        using var manager = new ConnectionManager(Broker.NewConfig(), licenseOptions: slowOptions);
        Task? connect = null;
        // ConnectAsync is started on a background thread whose context drops posted work; if the
        // connect blocked on a continuation posted there, Join would time out after 10 seconds and
        // fail the test.
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new BlockedThreadContext());
            connect = manager.ConnectAsync();
        }) { IsBackground = true };
        thread.Start();
        Assert.True(thread.Join(TimeSpan.FromSeconds(10)));
        // The returned task is awaited on the test's own context and still ends in the broker's
        // refusal.
        await Assert.ThrowsAsync<BrokerUnreachableException>(() => connect!);
    }
}
