namespace SecureConnect.Models;

/// <summary>
/// Request to store (upload) a file
/// </summary>
public class StoreFileRequest
{
    /// <summary>
    /// Destination path (relative to base directory)
    /// </summary>
    public string DestinationPath { get; set; } = string.Empty;

    /// <summary>
    /// Whether an existing file may be overwritten
    /// </summary>
    public bool Overwrite { get; set; }

    /// <summary>
    /// File size in bytes
    /// </summary>
    public long FileSize { get; set; }

    /// <summary>
    /// Original file name
    /// </summary>
    public string FileName { get; set; } = string.Empty;
}
