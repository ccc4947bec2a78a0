using System.Text.Json.Serialization;

namespace Common.Models;

/// <summary>
/// Quick stats for the CVE Exposure hub card (matches CveQuickStats in mock-hub-data.json).
/// </summary>
public class CveQuickStats
{
    [JsonPropertyName("criticalCount")]
    public int CriticalCount { get; set; }

    [JsonPropertyName("highCount")]
    public int HighCount { get; set; }

    [JsonPropertyName("totalCount")]
    public int TotalCount { get; set; }

    [JsonPropertyName("exploitCount")]
    public int ExploitCount { get; set; }
}
