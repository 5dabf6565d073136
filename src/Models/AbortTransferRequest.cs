namespace SecureConnect.Models;

/// <summary>
/// Request to abort an active file transfer
/// </summary>
public class AbortTransferRequest
{
    /// <summary>
    /// Correlation ID of the transfer to abort
    /// </summary>
    public string CorrelationId { get; set; } = string.Empty;

    /// <summary>
    /// Optional reason for aborting
    /// </summary>
    public string? Reason { get; set; }
}
