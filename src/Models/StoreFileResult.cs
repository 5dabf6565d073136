namespace SecureConnect.Models;

/// <summary>
/// Result of a store (upload) operation
/// </summary>
public class StoreFileResult
{
    /// <summary>
    /// Operation success status
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Status or error message
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Destination path of the stored file
    /// </summary>
    public string? FilePath { get; set; }

    /// <summary>
    /// Number of bytes written
    /// </summary>
    public long BytesWritten { get; set; }
}
