namespace SecureConnect.Models;

/// <summary>
/// Result of a file hash computation
/// </summary>
public class HashResult
{
    /// <summary>
    /// File path that was hashed (relative to base directory)
    /// </summary>
    public string FilePath { get; set; } = string.Empty;

    /// <summary>
    /// Hash algorithm used
    /// </summary>
    public string Algorithm { get; set; } = string.Empty;

    /// <summary>
    /// Lowercase hexadecimal hash
    /// </summary>
    public string Hash { get; set; } = string.Empty;

    /// <summary>
    /// File size in bytes
    /// </summary>
    public long FileSize { get; set; }
}
