using System;

namespace SecureConnect.Models;

/// <summary>
/// Represents a file or directory entry in a file list
/// </summary>
public class FileEntry
{
    /// <summary>
    /// Entry name (filename or directory name)
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// File size in bytes
    /// </summary>
    public long Size { get; set; }

    /// <summary>
    /// Whether this entry is a directory
    /// </summary>
    public bool IsDirectory { get; set; }

    /// <summary>
    /// Last modified timestamp
    /// </summary>
    public DateTime LastModified { get; set; }
}
