using System.Text.Json.Serialization;

namespace Common.Models;

/// <summary>
/// Quick stats for the App Tracking hub card (matches AppQuickStats in mock-hub-data.json).
/// </summary>
public class AppQuickStats
{
    [JsonPropertyName("trackedCount")]
    public int TrackedCount { get; set; }

    [JsonPropertyName("vulnerableCount")]
    public int VulnerableCount { get; set; }

    [JsonPropertyName("criticalAppCount")]
    public int CriticalAppCount { get; set; }
}
