namespace SecureConnect.Server;

/// <summary>
/// Provides path validation utilities for file operations.
/// </summary>
public static class PathValidator
{
    /// <summary>
    /// Validates that a path does not contain path traversal attempts (directory escaping).
    /// </summary>
    /// <param name="path">The path to validate.</param>
    /// <returns>True if the path is safe, false if it contains path traversal attempts.</returns>
    public static bool IsSafePath(string path)
    {
        // Any occurrence of .. is rejected, even inside a name such as a..b.txt. So is any path
        // whose second character is a colon, as in C:x.
        if (string.IsNullOrWhiteSpace(path))
            return false;

        // Check for directory traversal
        if (path.Contains("..")) // Directory escape
            return false;

        // Check for drive letters (Windows absolute paths)
        if (path.Length >= 2 && path[1] == ':') // Drive letter
            return false;

        // Check for UNC paths
        if (path.StartsWith("\\\\") || path.StartsWith("//"))
            return false;

        return true;
    }

    /// <summary>
    /// Normalizes a path to use the platform directory separator.
    /// </summary>
    /// <param name="path">The path to normalize.</param>
    /// <returns>The normalized path.</returns>
    public static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;

        // Only forward slashes are rewritten; a backslash is left as is, which on Unix makes it
        // part of a name.
        return path.Replace('/', Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Combines a base directory with a relative path, ensuring the result is safe.
    /// </summary>
    /// <param name="baseDirectory">The base directory.</param>
    /// <param name="relativePath">The relative path to combine.</param>
    /// <returns>The combined path, or null if the path is not safe.</returns>
    public static string? CombineSafely(string baseDirectory, string relativePath)
    {
        if (!IsSafePath(relativePath))
            return null;

        var normalized = NormalizePath(relativePath);

        // Remove leading separators to prevent Path.Combine from treating it as absolute path
        normalized = normalized.TrimStart(Path.DirectorySeparatorChar);

        // Path.Combine returns the second argument alone when it is rooted: /srv with /etc would
        // give /etc, hence the trim. With the trim, /a/b gives /srv/a/b.
        return Path.Combine(baseDirectory, normalized);
    }
}
