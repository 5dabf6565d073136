/*
 * Deserializes one queue's JSON object through snake_case property names, giving message counts,
 * consumer count, state and flags. Rates are reached through the nested MessageStats object.
 */
using System.Text.Json.Serialization;

namespace SecureConnect.Models;

/// <summary>
/// RabbitMQ queue statistics
/// </summary>
public class QueueInfo
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("vhost")]
    public string Vhost { get; set; } = string.Empty;

    [JsonPropertyName("messages")]
    public long Messages { get; set; }

    [JsonPropertyName("messages_ready")]
    public long MessagesReady { get; set; }

    [JsonPropertyName("messages_unacknowledged")]
    public long MessagesUnacknowledged { get; set; }

    [JsonPropertyName("consumers")]
    public int Consumers { get; set; }

    [JsonPropertyName("message_stats")]
    public MessageStats? MessageStatsRaw { get; set; }

    /// <summary>
    /// Computed and not serialized; a missing message_stats, publish_details or deliver_get_details
    /// object yields 0, not null.
    /// </summary>
    [JsonIgnore]
    public double PublishRate => MessageStatsRaw?.PublishDetails?.Rate ?? 0;

    [JsonIgnore]
    public double DeliverRate => MessageStatsRaw?.DeliverGetDetails?.Rate ?? 0;

    [JsonPropertyName("state")]
    public string State { get; set; } = string.Empty;

    [JsonPropertyName("durable")]
    public bool Durable { get; set; }

    [JsonPropertyName("auto_delete")]
    public bool AutoDelete { get; set; }

    [JsonPropertyName("exclusive")]
    public bool Exclusive { get; set; }
}
