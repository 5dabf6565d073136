using System.Collections.Generic;

namespace SecureConnect.Models;

/// <summary>
/// Result of a database query
/// </summary>
public class QueryResult
{
    /// <summary>
    /// Operation success status
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Optional error message if the query failed
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Raw CSV response from the server
    /// </summary>
    public string RawCsv { get; set; } = string.Empty;

    /// <summary>
    /// Column names
    /// </summary>
    public List<string> Columns { get; set; } = new List<string>();

    /// <summary>
    /// Column types, in column order
    /// </summary>
    public List<string> ColumnTypes { get; set; } = new List<string>();

    /// <summary>
    /// Data rows, each a list of values in column order
    /// </summary>
    public List<List<string>> Rows { get; set; } = new List<List<string>>();
}
