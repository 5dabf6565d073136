namespace SecureConnect.Models;

/// <summary>
/// Request to compute hash of a file
/// </summary>
public class HashRequest
{
    /// <summary>
    /// File path to hash (relative to base directory)
    /// </summary>
    public string FilePath { get; set; } = string.Empty;

    /// <summary>
    /// Hash algorithm (default: SHA256)
    /// </summary>
    public string Algorithm { get; set; } = "SHA256";
}
