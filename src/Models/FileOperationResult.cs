namespace SecureConnect.Models;

/// <summary>
/// Result of a file or directory operation (delete, create, remove, abort)
/// </summary>
public class FileOperationResult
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
    /// Path (or correlation ID for abort) the operation applied to
    /// </summary>
    public string Path { get; set; } = string.Empty;
}
