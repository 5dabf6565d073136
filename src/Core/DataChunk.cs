namespace SecureConnect.Core;

/// <summary>
/// One piece of a chunked transfer: a numbered data chunk, or the terminator.
/// </summary>
public class DataChunk
{
    /// <summary>
    /// Sequence number; data chunks count from 1, the terminator has <see cref="ProtocolConstants.TerminationSequence"/>.
    /// </summary>
    public int Sequence { get; set; }

    /// <summary>
    /// Chunk bytes (for the terminator, the UTF8 termination message).
    /// </summary>
    public byte[] Data { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// Termination message text, set on the terminator only.
    /// </summary>
    public string? TerminationMessage { get; set; }

    /// <summary>
    /// Gets whether this chunk is the terminator.
    /// </summary>
    public bool IsFinal => Sequence == ProtocolConstants.TerminationSequence;
}
