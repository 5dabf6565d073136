using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SecureConnect.Core;

/// <summary>
/// Builds response from multiple chunks with reassembly.
/// Thread-safe for concurrent chunk reception from server.
/// </summary>
public class ChunkedResponseBuilder
{
    private readonly List<byte[]> _chunks = new();
    private readonly object _lock = new();
    private bool _isComplete;
    private string? _terminationMessage;
    private Exception? _error;

    /// <summary>
    /// Gets whether all chunks have been received (including termination message).
    /// </summary>
    public bool IsComplete
    {
        get { lock (_lock) { return _isComplete; } }
    }

    /// <summary>
    /// Gets the termination message received.
    /// </summary>
    public string? TerminationMessage
    {
        get { lock (_lock) { return _terminationMessage; } }
    }

    /// <summary>
    /// Gets error if one occurred.
    /// </summary>
    public Exception? Error
    {
        get { lock (_lock) { return _error; } }
    }

    /// <summary>
    /// Adds a chunk to the response.
    /// </summary>
    /// <param name="chunk">Data chunk from RabbitMQ</param>
    /// <returns><c>true</c> if termination message received and response complete</returns>
    public bool AddChunk(DataChunk chunk)
    {
        if (chunk == null)
            throw new ArgumentNullException(nameof(chunk));

        lock (_lock)
        {
            if (_isComplete)
                throw new InvalidOperationException("Cannot add chunks after completion");

            // The terminator is stored as text, not appended as data, so GetData returns only
            // payload bytes.
            if (chunk.IsFinal)
            {
                _isComplete = true;
                // Chunks arriving after completion throw below, so a duplicate terminator is an
                // error rather than ignored.
                _terminationMessage = Encoding.UTF8.GetString(chunk.Data);
                return true;
            }

            // Chunks are kept in arrival order; sequence numbers are not used to reorder them.
            _chunks.Add(chunk.Data);
            return false;
        }
    }

    /// <summary>
    /// Adds a chunk with explicit byte array.
    /// </summary>
    /// <param name="sequence">Chunk sequence number</param>
    /// <param name="data">Raw chunk data</param>
    /// <returns><c>true</c> if termination message received</returns>
    public bool AddChunk(int sequence, byte[] data)
    {
        return AddChunk(new DataChunk { Sequence = sequence, Data = data });
    }

    /// <summary>
    /// Sets error state.
    /// </summary>
    /// <param name="error">Exception that occurred</param>
    public void SetError(Exception error)
    {
        lock (_lock)
        {
            // Marks complete so waiters stop, while GetData then refuses to return partial data.
            _error = error;
            _isComplete = true;
        }
    }

    /// <summary>
    /// Gets complete reassembled data (all chunks concatenated).
    /// </summary>
    /// <returns>Complete data from all chunks</returns>
    public byte[] GetData()
    {
        lock (_lock)
        {
            if (!_isComplete)
                throw new InvalidOperationException("Cannot get data before all chunks are received");

            if (_error != null)
                throw new InvalidOperationException("Cannot get data when error occurred", _error);

            // With no data chunks, an end-of-transfer terminator means empty data; any other
            // terminator text (an error reply) is itself returned as the data.
            if (_chunks.Count == 0)
                return MessageUtilities.IsSuccessMessage(_terminationMessage ?? string.Empty)
                    ? Array.Empty<byte>()
                    : Encoding.UTF8.GetBytes(_terminationMessage ?? string.Empty);

            // Sum is int and overflows past about 2 GB of total data.
            byte[] result = new byte[_chunks.Sum(c => c.Length)];
            int offset = 0;

            foreach (var chunk in _chunks)
            {
                Array.Copy(chunk, 0, result, offset, chunk.Length);
                offset += chunk.Length;
            }

            return result;
        }
    }

    /// <summary>
    /// Gets complete reassembled data as UTF8 string.
    /// </summary>
    /// <returns>UTF8 string from all chunks</returns>
    public string GetText()
    {
        // Throws under the same conditions as GetData: incomplete or errored.
        byte[] data = GetData();
        return Encoding.UTF8.GetString(data);
    }

    /// <summary>
    /// Resets builder for reuse.
    /// </summary>
    public void Reset()
    {
        lock (_lock)
        {
            _chunks.Clear();
            _isComplete = false;
            _terminationMessage = null;
            _error = null;
        }
    }
}
