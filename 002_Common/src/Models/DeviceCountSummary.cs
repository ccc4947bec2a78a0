/*
 * Holds device counts by state under fixed camelCase JSON names; every count is an int defaulting
 * to zero, and nothing here enforces that the state buckets add up to Total.
 */
using System.Text.Json.Serialization;

namespace Common.Models;

public class DeviceCountSummary
{
    [JsonPropertyName("total")]
    public int Total { get; set; }

    [JsonPropertyName("active")]
    public int Active { get; set; }

    [JsonPropertyName("disabled")]
    public int Disabled { get; set; }

    [JsonPropertyName("blocked")]
    public int Blocked { get; set; }

    [JsonPropertyName("online")]
    public int Online { get; set; }

    [JsonPropertyName("stale")]
    public int Stale { get; set; }

    [JsonPropertyName("offline")]
    public int Offline { get; set; }

    [JsonPropertyName("atRisk")]
    public int AtRisk { get; set; }

    /// <summary>Devices that first checked in within the last 7 days.</summary>
    [JsonPropertyName("newThisWeek")]
    public int NewThisWeek { get; set; }
}
