using System.Text.Json.Serialization;

namespace Common.Models;

/// <summary>
/// Quick stats for the License Utilization hub card (matches LicenseQuickStats in mock-hub-data.json).
/// </summary>
public class LicenseQuickStats
{
    [JsonPropertyName("seatsUsed")]
    public int SeatsUsed { get; set; }

    [JsonPropertyName("seatsTotal")]
    public int SeatsTotal { get; set; }

    [JsonPropertyName("daysRemaining")]
    public int DaysRemaining { get; set; }

    [JsonPropertyName("licenseType")]
    public string LicenseType { get; set; } = string.Empty;
}
