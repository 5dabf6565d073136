using System;
using System.Collections.Generic;
using System.Text;

namespace SecureConnect.Core;

/// <summary>
/// Manages chunked data transfer with termination message pattern.
///
/// Chunks data into fixed-size pieces (default 8KB) and adds a termination message.
/// Works even for empty files.
/// </summary>
public class ChunkedTransferManager
{
    private readonly int _chunkSize;

    /// <summary>
    /// Initializes a new instance of ChunkedTransferManager.
    /// </summary>
    /// <param name="chunkSize">Size of each chunk in bytes (default 8192)</param>
    public ChunkedTransferManager(int chunkSize = ProtocolConstants.DefaultChunkSize)
    {
        // Zero would make the chunking loop never advance, so only positive sizes are allowed.
        if (chunkSize <= 0)
            throw new ArgumentException("Chunk size must be positive", nameof(chunkSize));

        _chunkSize = chunkSize;
    }

    /// <summary>
    /// Creates a sequence of chunks from data with termination message.
    /// </summary>
    /// <param name="data">Data to chunk</param>
    /// <param name="terminationMessage">Termination message UTF8 string (never empty - works for empty files)</param>
    /// <returns>Enumerable of DataChunk objects</returns>
    public IEnumerable<DataChunk> CreateChunks(byte[] data, string terminationMessage)
    {
        if (data == null)
            throw new ArgumentNullException(nameof(data));

        if (string.IsNullOrEmpty(terminationMessage))
            throw new ArgumentException("Termination message is required", nameof(terminationMessage));

        // Data chunks are numbered from 1 because 0 is reserved for the terminator.
        int sequence = 1;
        int offset = 0;

        // Send data in chunks
        while (offset < data.Length)
        {
            // Last chunk carries the remainder; 20000 bytes at 8192 gives chunks of 8192, 8192 and
            // 3616.
            int bytesToSend = Math.Min(_chunkSize, data.Length - offset);
            // Each chunk gets its own copy so consumers never share the source buffer.
            byte[] chunk = new byte[bytesToSend];
            Array.Copy(data, offset, chunk, 0, bytesToSend);

            yield return new DataChunk
            {
                Sequence = sequence++,
                Data = chunk
            };

            offset += bytesToSend;
        }

        // Send termination message
        yield return new DataChunk
        {
            Sequence = ProtocolConstants.TerminationSequence,
            Data = Encoding.UTF8.GetBytes(terminationMessage),
            TerminationMessage = terminationMessage
        };
    }

    /// <summary>
    /// Creates chunks from a string with termination message.
    /// </summary>
    /// <param name="text">Text to chunk</param>
    /// <param name="terminationMessage">Termination message</param>
    /// <returns>Enumerable of DataChunk objects</returns>
    public IEnumerable<DataChunk> CreateChunks(string text, string terminationMessage)
    {
        if (text == null)
            throw new ArgumentNullException(nameof(text));

        // An empty string yields zero data chunks, and the output is then just the terminator.
        var data = Encoding.UTF8.GetBytes(text);
        return CreateChunks(data, terminationMessage);
    }
}
