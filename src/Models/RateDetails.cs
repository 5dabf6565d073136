using System.Text.Json.Serialization;

namespace SecureConnect.Models;

/// <summary>
/// RabbitMQ message rate details
/// </summary>
public class RateDetails
{
    /// <summary>
    /// Messages per second as reported by the broker.
    /// </summary>
    [JsonPropertyName("rate")]
    public double Rate { get; set; }
}
