using System.Text;
using SecureConnect.Models;

namespace SecureConnect.Core;

/// <summary>
/// Provides utility methods for message handling and processing.
/// </summary>
public static class MessageUtilities
{
    /// <summary>
    /// Determines if message indicates successful completion.
    /// </summary>
    public static bool IsSuccessMessage(string message)
    {
        if (string.IsNullOrEmpty(message))
            return false;
        // Exact, case-sensitive matches only; trailing whitespace or other casing is not a
        // success.
        return message == "End of ping" || 
               message == "End of query" || 
               message == "End of list" || 
               message == "End of file";
    }

    /// <summary>
    /// Determines if message indicates an error condition.
    /// </summary>
    public static bool IsErrorMessage(string message)
    {
        if (string.IsNullOrEmpty(message))
            return false;
        // Substring match, so any message containing "error" anywhere, in any case, counts as an
        // error; the other defined error texts match exactly.
        return message.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0 ||
               message.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0 ||
               message == "Unsupported statement type" || 
               message == "Empty result from query" ||
               message == "Access denied" ||
               message == "Invalid path" ||
               message == "Path traversal detected" ||
               message == "File already exists" ||
               message == "Directory already exists" ||
               message == "Directory not empty";
    }

    /// <summary>
    /// Parses CSV response from server into columns and rows structures.
    /// </summary>
    public static (List<string> columns, List<string> columnTypes, List<List<string>> rows) ParseCsvResponse(string csv)
    {
        var columns = new List<string>();
        var columnTypes = new List<string>();
        var rows = new List<List<string>>();

        if (string.IsNullOrWhiteSpace(csv))
            return (columns, columnTypes, rows);

        // Splitting on both '\n' and '\r' with empties removed handles LF and CRLF alike, but
        // blank lines vanish, so a blank types line would shift data into its slot.
        var lines = csv.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0)
            return (columns, columnTypes, rows);

        // First line: column names
        if (lines.Length > 0)
            columns = ParseCsvLine(lines[0]);

        // Second line: column types
        if (lines.Length > 1)
            columnTypes = ParseCsvLine(lines[1]);

        // Remaining lines: data rows
        for (int i = 2; i < lines.Length; i++)
        {
            var row = ParseCsvLine(lines[i]);
            if (row.Count > 0)
                rows.Add(row);
        }

        return (columns, columnTypes, rows);
    }

    /// <summary>
    /// Parses a single CSV line considering commas as delimiters.
    /// </summary>
    private static List<string> ParseCsvLine(string line)
    {
        var result = new List<string>();
        // No quote handling: a comma inside a value splits it.
        var values = line.Split(',');
        foreach (var value in values)
        {
            // Empty cells stay as empty strings, so values line up with columns.
            result.Add(value.Trim());
        }
        return result;
    }

    /// <summary>
    /// Parses LIST command response into structured file entries.
    /// Response format: name,type(DIR/size),timestamp
    /// </summary>
    public static List<FileEntry> ParseDirectoryListing(string csv)
    {
        var entries = new List<FileEntry>();
        if (string.IsNullOrWhiteSpace(csv))
            return entries;

        var lines = csv.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            var parts = line.Split(',');
            // Lines with fewer than three fields are skipped silently; extra fields are ignored.
            if (parts.Length >= 3)
            {
                var name = parts[0].Trim();
                var typeOrSize = parts[1].Trim();
                var timestamp = parts[2].Trim();

                var entry = new FileEntry
                {
                    Name = name,
                    IsDirectory = typeOrSize.Equals("DIR", StringComparison.OrdinalIgnoreCase),
                    Size = typeOrSize.Equals("DIR", StringComparison.OrdinalIgnoreCase) ? -1 : ParseSize(typeOrSize),
                    LastModified = ParseTimestamp(timestamp)
                };
                entries.Add(entry);
            }
        }

        return entries;
    }

    private static long ParseSize(string sizeStr)
    {
        if (long.TryParse(sizeStr, out var size))
            return size;
        // An unparseable size reads as 0, the same as an empty file.
        return 0;
    }

    private static DateTime ParseTimestamp(string timestampStr)
    {
        // Parsed with the current culture; failure gives DateTime.MinValue.
        if (DateTime.TryParse(timestampStr, out var timestamp))
            return timestamp;
        return DateTime.MinValue;
    }

    /// <summary>
    /// Formats file size into human readable string (bytes, KB, MB, GB).
    /// </summary>
    public static string FormatFileSize(long bytes)
    {
        // Negative sizes are the directory marker from ParseDirectoryListing.
        if (bytes < 0)
            return "DIR";

        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double len = bytes;
        int order = 0;

        // Stops at TB. Example: 1536 gives "1.5 KB", 1048576 gives "1 MB".
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len = len / 1024;
        }

        return $"{len:0.##} {sizes[order]}";
    }

    /// <summary>
    /// Creates byte array for error response message.
    /// </summary>
    public static byte[] CreateErrorResponse(string errorMessage)
    {
        return Encoding.UTF8.GetBytes(errorMessage);
    }

    /// <summary>
    /// Checks message ID for expected command pattern.
    /// </summary>
    public static bool MatchesCommand(string? messageId, string? command)
    {
        if (string.IsNullOrEmpty(messageId) || string.IsNullOrEmpty(command))
            return false;
        // Case-insensitive substring, so "ping" also matches an ID such as "PING-42".
        return messageId.IndexOf(command, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
