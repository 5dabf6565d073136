/*
 * Exercises chunking without a broker. ChunkedTransferManager splits bytes into numbered chunks
 * followed by a terminator. ChunkedResponseBuilder puts them back together and tracks completion,
 * errors and the termination text.
 */
using System.Text;
using SecureConnect.Core;

namespace SecureConnect.Tests;

public class ChunkingTests
{
    [Fact]
    public void ChunksReassembleInOrderAndEndWithTheTerminator()
    {
        // Uses 20000 bytes cycling through 0 to 250, so a misplaced chunk changes the content.
        var data = Enumerable.Range(0, 20000).Select(i => (byte)(i % 251)).ToArray();

        var chunks = new ChunkedTransferManager(8192).CreateChunks(data, "End of file").ToList();

        Assert.Equal(new[] { 1, 2, 3, 0 }, chunks.Select(c => c.Sequence));
        // 20000 = 8192 + 8192 + 3616, so the last data chunk holds the remainder.
        Assert.Equal(new[] { 8192, 8192, 3616 }, chunks.Take(3).Select(c => c.Data.Length));
        Assert.Equal(new[] { false, false, false, true }, chunks.Select(c => c.IsFinal));

        var builder = new ChunkedResponseBuilder();
        // AddChunk returns true only for the terminator.
        Assert.Equal(new[] { false, false, false, true }, chunks.Select(builder.AddChunk));
        Assert.Equal(data, builder.GetData());
        Assert.Equal("End of file", builder.TerminationMessage);
        // Once the terminator has been added, the builder refuses any further chunk.
        Assert.Throws<InvalidOperationException>(() => builder.AddChunk(1, new byte[1]));
    }

    [Fact]
    public void AnErrorReplyIsTheTerminatorAlone()
    {
        // The server sends an error as a single message with sequence 0; its text becomes the data.
        var builder = new ChunkedResponseBuilder();
        // An error reply is handled as a terminator that carries no data chunks.
        Assert.True(builder.AddChunk(ProtocolConstants.TerminationSequence, Encoding.UTF8.GetBytes("File not found")));
        Assert.Equal("File not found", builder.GetText());

        // Empty data gives only the terminator.
        var chunks = new ChunkedTransferManager().CreateChunks(Array.Empty<byte>(), "End of ping").ToList();
        Assert.Single(chunks);
        Assert.Equal("End of ping", chunks[0].TerminationMessage);
    }

    [Fact]
    public void IncompleteOrFailedResponsesGiveNoData()
    {
        var builder = new ChunkedResponseBuilder();
        builder.AddChunk(1, new byte[] { 1 });
        // Before the terminator arrives, GetData refuses to return partial data.
        Assert.Throws<InvalidOperationException>(() => builder.GetData());

        // SetError marks the builder complete, but it still yields no data.
        builder.SetError(new TimeoutException());
        Assert.True(builder.IsComplete);
        Assert.Throws<InvalidOperationException>(() => builder.GetData());
        // A chunk size of zero is rejected in the constructor.
        Assert.Throws<ArgumentException>(() => new ChunkedTransferManager(0));
    }
}
