/*
 * Carries data-freshness metadata under camelCase JSON names; Status and Source both default to
 * "live", and the three timing fields stay null unless set.
 */
using System.Text.Json.Serialization;

namespace Common.Models;

public class ApiFreshness
{
    [JsonPropertyName("status")]
    public string Status { get; set; } = "live";

    [JsonPropertyName("source")]
    public string Source { get; set; } = "live";

    [JsonPropertyName("generatedAt")]
    public DateTimeOffset? GeneratedAt { get; set; }

    [JsonPropertyName("ageSeconds")]
    public long? AgeSeconds { get; set; }

    [JsonPropertyName("expiresAt")]
    public DateTimeOffset? ExpiresAt { get; set; }
}
