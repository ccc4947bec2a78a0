/*
 * Carries the IT administrator's dashboard payload as plain System.Text.Json data holders with no
 * logic of their own. ItAdminData is the root, grouping per-device rows, per-app rows, deployment
 * counters and an inventory summary. Each JsonPropertyName fixes the camelCase key that readers of
 * the JSON depend on. Every list, dictionary and nested object starts as an empty instance, so a
 * freshly built payload serializes as empty arrays and objects rather than null.
 */
using System.Text.Json.Serialization;

namespace Common.Models;

/// <summary>
/// Role-specific data for IT Administrator persona.
/// Full operational detail: device health, app risks, deployment status.
/// </summary>
public class ItAdminData
{
    /// <summary>
    /// The string in each JsonPropertyName is the wire key: renaming the C# property leaves the
    /// JSON unchanged, while editing the string breaks any reader that expects the old key.
    /// </summary>
    [JsonPropertyName("deviceHealth")]
    public List<DeviceHealthItem> DeviceHealth { get; set; } = new();

    [JsonPropertyName("appRisks")]
    public List<AppRiskItem> AppRisks { get; set; } = new();

    [JsonPropertyName("deploymentStatus")]
    public DeploymentStatusData DeploymentStatus { get; set; } = new();

    [JsonPropertyName("inventory")]
    public InventorySummaryData Inventory { get; set; } = new();
}

public class DeviceHealthItem
{
    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("deviceName")]
    public string DeviceName { get; set; } = string.Empty;

    [JsonPropertyName("riskScore")]
    public int RiskScore { get; set; }

    [JsonPropertyName("riskLevel")]
    public string RiskLevel { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("appCount")]
    public int AppCount { get; set; }

    [JsonPropertyName("vulnerableAppCount")]
    public int VulnerableAppCount { get; set; }

    [JsonPropertyName("cveCount")]
    public int CveCount { get; set; }

    /// <summary>
    /// Nullable, so a device with no recorded sighting serializes as null rather than a default
    /// date; being a DateTime with no offset, its Kind decides whether the serializer writes a UTC
    /// marker.
    /// </summary>
    [JsonPropertyName("lastSeen")]
    public DateTime? LastSeen { get; set; }

    [JsonPropertyName("osVersion")]
    public string? OsVersion { get; set; }

    [JsonPropertyName("licenseState")]
    public string? LicenseState { get; set; }

    [JsonPropertyName("visibilityState")]
    public string? VisibilityState { get; set; }

    [JsonPropertyName("telemetryState")]
    public string? TelemetryState { get; set; }

    [JsonPropertyName("connectivityState")]
    public string? ConnectivityState { get; set; }

    /// <summary>
    /// This score, the telemetry score, the license multiplier and the base score are all nullable,
    /// so rows built without them stay distinct from rows that hold a real zero.
    /// </summary>
    [JsonPropertyName("visibilityScore")]
    public int? VisibilityScore { get; set; }

    [JsonPropertyName("telemetryScore")]
    public int? TelemetryScore { get; set; }

    [JsonPropertyName("licenseMultiplier")]
    public double? LicenseMultiplier { get; set; }

    [JsonPropertyName("baseRiskScore")]
    public double? BaseRiskScore { get; set; }
}

public class AppRiskItem
{
    [JsonPropertyName("appName")]
    public string AppName { get; set; } = string.Empty;

    [JsonPropertyName("appVendor")]
    public string? AppVendor { get; set; }

    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("riskScore")]
    public int RiskScore { get; set; }

    [JsonPropertyName("riskLevel")]
    public string RiskLevel { get; set; } = string.Empty;

    /// <summary>
    /// Starts as an empty CveSummary, so the nested object is never null on a newly created item.
    /// </summary>
    [JsonPropertyName("cveSummary")]
    public CveSummary CveSummary { get; set; } = new();

    [JsonPropertyName("deviceCount")]
    public int DeviceCount { get; set; }

    /// <summary>
    /// Filled independently of DeviceCount; nothing here keeps DeviceCount equal to the number of
    /// entries in this list.
    /// </summary>
    [JsonPropertyName("devices")]
    public List<string> Devices { get; set; } = new();

    [JsonPropertyName("hasUpdate")]
    public bool HasUpdate { get; set; }

    [JsonPropertyName("latestVersion")]
    public string? LatestVersion { get; set; }

    /// <summary>Count of KEV-listed CVEs - enables Excel filtered export for SA</summary>
    [JsonPropertyName("kevCount")]
    public int KevCount { get; set; }
}

public class DeploymentStatusData
{
    [JsonPropertyName("pendingUpdates")]
    public int PendingUpdates { get; set; }

    [JsonPropertyName("inProgressUpdates")]
    public int InProgressUpdates { get; set; }

    [JsonPropertyName("completedToday")]
    public int CompletedToday { get; set; }

    [JsonPropertyName("failedUpdates")]
    public int FailedUpdates { get; set; }
}

public class InventorySummaryData
{
    [JsonPropertyName("totalDevices")]
    public int TotalDevices { get; set; }

    [JsonPropertyName("totalApps")]
    public int TotalApps { get; set; }

    [JsonPropertyName("uniqueAppCount")]
    public int UniqueAppCount { get; set; }

    /// <summary>
    /// Uses the default case-sensitive ordinal comparer, so keys that differ only by letter case
    /// are counted as separate entries.
    /// </summary>
    [JsonPropertyName("osBreakdown")]
    public Dictionary<string, int> OsBreakdown { get; set; } = new();

    [JsonPropertyName("lastInventoryUpdate")]
    public DateTime? LastInventoryUpdate { get; set; }
}
