namespace SecureConnect.Server;

using SecureConnect.Core;

/// <summary>
/// Helper class for assembling chunked requests.
/// </summary>
internal class ChunkedRequestBuilder
{
    private readonly List<byte[]> _chunks = new();
    private bool _isComplete;
    private byte[]? _metadata;
    public DateTime CreatedAt { get; } = DateTime.UtcNow;
    /// <summary>
    /// Refreshed by every chunk and by the metadata; the STOR sweep drops builders idle for longer
    /// than the timeout.
    /// </summary>
    public DateTime LastActivity { get; private set; } = DateTime.UtcNow;

    public bool IsComplete => _isComplete;
    public byte[]? Metadata => _metadata;

    /// <summary>
    /// Adds a chunk to the request.
    /// </summary>
    /// <param name="sequenceNumber">The sequence number of the chunk.</param>
    /// <param name="data">The chunk data.</param>
    /// <returns>True if the chunk was added successfully.</returns>
    public bool AddChunk(int sequenceNumber, byte[] data)
    {
        LastActivity = DateTime.UtcNow;
        // The termination chunk only marks completion; its payload is never stored.
        if (sequenceNumber == ProtocolConstants.TerminationSequence)
        {
            _isComplete = true;
            return true;
        }

        // Chunks are appended in arrival order; the sequence number does not set their position.
        _chunks.Add(data);
        return false;
    }

    /// <summary>
    /// Sets the metadata for the request.
    /// </summary>
    /// <param name="metadata">The metadata bytes.</param>
    public void SetMetadata(byte[] metadata)
    {
        LastActivity = DateTime.UtcNow;
        _metadata = metadata;
    }

    /// <summary>
    /// Gets the complete data from all chunks.
    /// </summary>
    /// <returns>The complete data bytes.</returns>
    public byte[] GetCompleteData()
    {
        if (!_isComplete)
            throw new InvalidOperationException("Request is not complete yet");

        // Combine all chunks
        int totalLength = 0;
        foreach (var chunk in _chunks)
        {
            totalLength += chunk.Length;
        }

        // Example: chunks of 3 and 2 bytes give a 5-byte result, with the second copied at offset
        // 3.
        var result = new byte[totalLength];
        int offset = 0;
        foreach (var chunk in _chunks)
        {
            Buffer.BlockCopy(chunk, 0, result, offset, chunk.Length);
            offset += chunk.Length;
        }

        return result;
    }
}
