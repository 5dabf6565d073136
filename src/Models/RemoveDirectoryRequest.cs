namespace SecureConnect.Models;

/// <summary>
/// Request to remove (delete) a directory
/// </summary>
public class RemoveDirectoryRequest
{
    /// <summary>
    /// Path to the directory to remove (relative to base directory)
    /// </summary>
    public string Path { get; set; } = string.Empty;

    /// <summary>
    /// Recursive deletion flag - if true, removes directory with all contents
    /// </summary>
    public bool Recursive { get; set;  }
}
