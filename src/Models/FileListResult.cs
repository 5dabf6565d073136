using System.Collections.Generic;

namespace SecureConnect.Models;

/// <summary>
/// Represents the result of a file list operation
/// </summary>
public class FileListResult
{
    /// <summary>
    /// Operation success status
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Requested directory path
    /// </summary>
    public string Path { get; set; } = string.Empty;

    /// <summary>
    /// List of file and directory entries
    /// </summary>
    public List<FileEntry> Entries { get; set; } = new List<FileEntry>();

    /// <summary>
    /// Optional error message if operation failed
    /// </summary>
    public string? ErrorMessage { get; set; }
}
