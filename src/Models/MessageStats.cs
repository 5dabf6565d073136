/*
 * Maps publish and deliver-or-get rate details from a queue's message_stats JSON object.
 */
using System.Text.Json.Serialization;

namespace SecureConnect.Models;

/// <summary>
/// RabbitMQ queue message statistics
/// </summary>
public class MessageStats
{
    [JsonPropertyName("publish_details")]
    public RateDetails? PublishDetails { get; set; }

    [JsonPropertyName("deliver_get_details")]
    public RateDetails? DeliverGetDetails { get; set; }
}
