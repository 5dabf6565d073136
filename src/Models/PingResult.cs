namespace SecureConnect.Models;

/// <summary>
/// Result of a ping (health check)
/// </summary>
public class PingResult
{
    /// <summary>
    /// Whether the server answered
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Data echoed back by the server
    /// </summary>
    public string Data { get; set; } = string.Empty;

    /// <summary>
    /// Round-trip latency in milliseconds
    /// </summary>
    public double LatencyMs { get; set; }

    /// <summary>
    /// Optional error message if the ping failed
    /// </summary>
    public string? ErrorMessage { get; set; }
}
