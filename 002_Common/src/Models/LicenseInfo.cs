/*
 * Carries license seats, credits, expiry, status and type for serialization, with status and type
 * defaulting to "Unknown"; the utilization fields are stored ints that nothing here derives from
 * UsedSeats, Seats or RemainingCredits.
 */
using System.Text.Json.Serialization;

namespace Common.Models;

public class LicenseInfo
{
    [JsonPropertyName("seats")]
    public int Seats { get; set; }

    [JsonPropertyName("remainingCredits")]
    public int RemainingCredits { get; set; }

    /// <summary>
    /// Nullable, so a license with no known expiry serializes as null rather than as a default
    /// date.
    /// </summary>
    [JsonPropertyName("expiryDate")]
    public DateTimeOffset? ExpiryDate { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = "Unknown";

    [JsonPropertyName("type")]
    public string Type { get; set; } = "Unknown";

    [JsonPropertyName("usedSeats")]
    public int UsedSeats { get; set; }

    [JsonPropertyName("seatUtilization")]
    public int SeatUtilization { get; set; }

    [JsonPropertyName("creditUtilization")]
    public int CreditUtilization { get; set; }
}
