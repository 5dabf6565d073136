namespace SecureConnect.Server;

/// <summary>
/// Represents the context of a message received from RabbitMQ.
/// </summary>
public class MessageContext
{
    /// <summary>
    /// Gets or sets the correlation ID.
    /// </summary>
    public string? CorrelationId { get; set; }

    /// <summary>
    /// Gets or sets the reply to queue name.
    /// </summary>
    public string? ReplyTo { get; set; }

    /// <summary>
    /// Gets or sets the message ID.
    /// </summary>
    public string? MessageId { get; set; }

    /// <summary>
    /// Gets or sets the message type (used for chunking sequence numbers).
    /// </summary>
    public string? Type { get; set; }

    /// <summary>
    /// Gets or sets the complete reassembled data from chunked transfer.
    /// </summary>
    public byte[]? ChunkedData { get; set; }

    /// <summary>
    /// Gets the custom properties dictionary.
    /// </summary>
    public Dictionary<string, object> Properties { get; set; } = new();
}
