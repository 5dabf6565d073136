/*
 * Drives every file command through a real server on the local broker. Each test instance gets its
 * own temporary root folder, its own queue and a server built with the file handlers on that root,
 * plus a FileServiceClient with a 10-second timeout. Tests set up files directly on disk through
 * OnServer, call the client, and check both the reply and the disk. The last test publishes raw
 * upload messages by hand, covering aborts and idle timeouts that the client does not expose step
 * by step.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RabbitMQ.Client;
using SecureConnect.Client;
using SecureConnect.Configuration;
using SecureConnect.Models;
using SecureConnect.Server;

namespace SecureConnect.Tests;

/// <summary>
/// The file commands, each through a server built with <see cref="ServerBuilder.WithFileHandlers"/> as the start builds it.
/// </summary>
public class FileServiceTests : IAsyncLifetime
{
    /// <summary>
    /// CreateTempSubdirectory gives each test instance a fresh, uniquely named root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("files-root").FullName;
    private readonly RabbitMQConfig _config = Broker.NewConfig();
    private ISecureConnectServer _server = null!;
    private FileServiceClient _client = null!;

    public async Task InitializeAsync()
    {
        _server = await Broker.StartAsync(_config, b => b.WithFileHandlers(_root));
        // The explicit 10-second default timeout bounds how long a lost reply can stall a test.
        _client = await FileServiceClient.CreateAsync(_config, new SecureConnectOptions { DefaultTimeoutMs = 10000 });
    }

    public async Task DisposeAsync()
    {
        _client.Dispose();
        await _server.StopAsync();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// Maps a server-relative path to its real location so tests can prepare and inspect files
    /// directly.
    /// </summary>
    private string OnServer(string relativePath) => Path.Combine(_root, relativePath);

    [Fact]
    public async Task ListGivesEntriesAndFailsOnAMissingFolder()
    {
        File.WriteAllText(OnServer("a.txt"), "hello");
        Directory.CreateDirectory(OnServer("sub"));

        // "/" is accepted as the root of the served folder.
        var listing = await _client.ListDirectoryAsync("/");

        Assert.True(listing.Success, listing.ErrorMessage);
        var file = Assert.Single(listing.Entries, e => e.Name == "a.txt");
        Assert.False(file.IsDirectory);
        Assert.Equal(5, file.Size);
        // The time comes from the round-trip UTC string in the listing; it must fall within five
        // minutes before now.
        Assert.InRange(DateTime.UtcNow - file.LastModified.ToUniversalTime(), TimeSpan.Zero, TimeSpan.FromMinutes(5));
        Assert.True(Assert.Single(listing.Entries, e => e.Name == "sub").IsDirectory);

        var missing = await _client.ListDirectoryAsync("nope");
        Assert.False(missing.Success);
        Assert.Equal("Folder not found", missing.ErrorMessage);
        // The empty path is refused as invalid and "../.." as traversal; both replies carry the
        // file-read-error prefix.
        foreach (var bad in new[] { "", "../.." })
        {
            var refused = await _client.ListDirectoryAsync(bad);
            Assert.False(refused.Success);
            Assert.StartsWith("File read error: ", refused.ErrorMessage);
        }
    }

    [Fact]
    public async Task DownloadReturnsALargeFileAndRaisesIOExceptionOnErrors()
    {
        // Random content means any lost, repeated or reordered chunk makes the comparison fail.
        var data = RandomNumberGenerator.GetBytes(20000);
        File.WriteAllBytes(OnServer("big.bin"), data);

        Assert.Equal(data, await _client.DownloadFileAsync("big.bin"));
        File.WriteAllBytes(OnServer("empty.bin"), []);
        Assert.Empty(await _client.DownloadFileAsync("empty.bin"));

        // Server errors for a download surface as IOException carrying the bare server message.
        var missing = await Assert.ThrowsAsync<IOException>(() => _client.DownloadFileAsync("missing.bin"));
        Assert.Equal("File not found", missing.Message);
        var escape = await Assert.ThrowsAsync<IOException>(() => _client.DownloadFileAsync("../outside.bin"));
        Assert.Equal("Path traversal detected", escape.Message);
    }

    [Fact]
    public async Task UploadStoresChunkedDataAndKeepsTheOverwriteRule()
    {
        var data = RandomNumberGenerator.GetBytes(20000);

        // The "up" folder does not exist beforehand, so the store must create missing parent
        // folders.
        var stored = await _client.UploadFileAsync(data, "up/data.bin", "data.bin");
        Assert.True(stored.Success, stored.Message);
        Assert.Equal(20000, stored.BytesWritten);
        Assert.Equal(data, File.ReadAllBytes(OnServer("up/data.bin")));

        // The local source sits beside the root, outside the served folder, so it never shows up
        // in the server's listings.
        var local = Path.Combine(_root, "..", Path.GetRandomFileName());
        File.WriteAllText(local, "replacement");
        try
        {
            var refused = await _client.UploadFileAsync(local, "up/data.bin");
            Assert.False(refused.Success);
            // Without overwrite, an existing destination is refused and left unchanged.
            Assert.Equal("File already exists", refused.Message);

            var replaced = await _client.UploadFileAsync(local, "up/data.bin", overwrite: true);
            Assert.True(replaced.Success, replaced.Message);
            Assert.Equal("replacement", File.ReadAllText(OnServer("up/data.bin")));
        }
        finally
        {
            File.Delete(local);
        }
    }

    [Fact]
    public async Task DeleteRemovesAFile()
    {
        File.WriteAllText(OnServer("gone.txt"), "x");

        var deleted = await _client.DeleteFileAsync("gone.txt");
        Assert.True(deleted.Success, deleted.Message);
        Assert.False(File.Exists(OnServer("gone.txt")));

        // Deleting the same file a second time reports not found.
        Assert.Equal("File not found", (await _client.DeleteFileAsync("gone.txt")).Message);
    }

    [Fact]
    public async Task MakeDirectoryCreatesAFolderOnce()
    {
        var created = await _client.CreateDirectoryAsync("made/inner");
        Assert.True(created.Success, created.Message);
        Assert.True(Directory.Exists(OnServer("made/inner")));

        // Creating the same folder a second time reports that it already exists.
        Assert.Equal("Directory already exists", (await _client.CreateDirectoryAsync("made/inner")).Message);
    }

    [Fact]
    public async Task RemoveDirectoryRefusesANonEmptyFolderUnlessRecursive()
    {
        Directory.CreateDirectory(OnServer("tree/leaf"));
        Directory.CreateDirectory(OnServer("empty"));

        // A folder that still has a child is refused unless the delete is recursive.
        Assert.Equal("Directory not empty", (await _client.DeleteDirectoryAsync("tree")).Message);
        Assert.True((await _client.DeleteDirectoryAsync("empty")).Success);
        Assert.True((await _client.DeleteDirectoryAsync("tree", recursive: true)).Success);
        Assert.False(Directory.Exists(OnServer("tree")));
        Assert.False(Directory.Exists(OnServer("empty")));
    }

    [Fact]
    public async Task HashMatchesTheLocalHashAndVerifiesIntegrity()
    {
        var data = Encoding.UTF8.GetBytes("hash me");
        File.WriteAllBytes(OnServer("h.txt"), data);

        var hash = await _client.GetFileHashAsync("h.txt", HashAlgorithmType.MD5);
        // The server's hash is lowercase hex, so the local uppercase hex is lowered before
        // comparing.
        Assert.Equal(Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant(), hash.Hash);
        Assert.Equal(data.Length, hash.FileSize);

        var local = Path.Combine(_root, "..", Path.GetRandomFileName());
        try
        {
            File.WriteAllBytes(local, data);
            // Integrity is checked by comparing the local file's hash with the server's; changed
            // content makes it false.
            Assert.True(await _client.VerifyFileIntegrityAsync(local, "h.txt"));
            File.WriteAllText(local, "other");
            Assert.False(await _client.VerifyFileIntegrityAsync(local, "h.txt"));
        }
        finally
        {
            File.Delete(local);
        }
    }

    [Fact]
    public async Task AnAbortedOrAbandonedUploadIsNotStored()
    {
        // The upload is sent by hand so that its correlation id is known; confirmed publishes keep the order.
        var factory = new ConnectionFactory { HostName = _config.HostName };
        await using var connection = await factory.CreateConnectionAsync();
        // The two flags switch on publisher confirmations and their tracking, so each publish
        // waits for the broker.
        await using var channel = await connection.CreateChannelAsync(new CreateChannelOptions(true, true));
        // One correlation id ties together the request, its chunks, the abort and the terminator.
        var correlationId = Guid.NewGuid().ToString();
        // Publishes through the default exchange, routed by queue name. MessageId carries the
        // command, and Type carries the chunk sequence: none for the request, "1" for data and "0"
        // for the terminator.
        async Task SendAsync(string? type, byte[] body, string? queue = null, string? id = null) => await channel.BasicPublishAsync("", queue ?? _config.QueueName, false,
            new BasicProperties { CorrelationId = id ?? correlationId, MessageId = "STOR", Type = type }, body);
        // Sends only the destination, so Overwrite stays false and the size and name stay empty.
        byte[] Request(string path) => JsonSerializer.SerializeToUtf8Bytes(new StoreFileRequest { DestinationPath = path });

        await SendAsync(null, Request("aborted.bin"));
        await SendAsync("1", new byte[100]);
        // The abort is sent after the first data chunk and before the terminator.
        var aborted = await _client.AbortTransferAsync(correlationId, "test");
        // This terminator arrives after the abort, and it must not cause the file to be written.
        await SendAsync("0", Encoding.UTF8.GetBytes("End of upload"));

        Assert.True(aborted.Success, aborted.Message);
        // For an abort, the result's Path holds the correlation id rather than a file path.
        Assert.Equal(correlationId, aborted.Path);
        // The server handles its queue in order: once LIST answers, the terminator has been handled.
        Assert.True((await _client.ListDirectoryAsync("/")).Success);
        Assert.False(File.Exists(OnServer("aborted.bin")));

        // An upload left idle past the timeout is dropped when another one begins.
        var quick = Broker.NewConfig();
        // This second server has a 300 ms timeout and its own queue, and shares the same root.
        using var quickServer = new ServerBuilder(quick, new SecureConnectOptions { DefaultTimeoutMs = 300 }).WithFileHandlers(_root).Build();
        await quickServer.StartAsync();
        await SendAsync(null, Request("idle.bin"), quick.QueueName);
        await SendAsync("1", new byte[100], quick.QueueName);
        // 600 ms is twice the 300 ms timeout, so the first upload is idle past its limit.
        await Task.Delay(600);
        // A new upload with a fresh id starts, which lets the server drop the idle one.
        await SendAsync(null, Request("next.bin"), quick.QueueName, Guid.NewGuid().ToString());
        // This terminator carries the first upload's id, so it arrives only after that upload was
        // dropped.
        await SendAsync("0", Encoding.UTF8.GetBytes("End of upload"), quick.QueueName);
        using var quickClient = await FileServiceClient.CreateAsync(quick);
        // As with the first server, the listing's reply shows that the earlier messages on this
        // queue have been handled.
        Assert.True((await quickClient.ListDirectoryAsync("/")).Success);
        Assert.False(File.Exists(OnServer("idle.bin")));
    }
}
