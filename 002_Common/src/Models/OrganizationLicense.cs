using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Common.Models;

/// <summary>
/// Request to create a new organization
/// </summary>
public class CreateOrganizationRequest
{
    /// <summary>
    /// Organization name (required)
    /// </summary>
    [Required]
    [JsonPropertyName("orgName")]
    public string OrgName { get; set; } = string.Empty;

    /// <summary>
    /// Region for organization data
    /// </summary>
    [JsonPropertyName("orgRegion")]
    public string OrgRegion { get; set; } = "US";

    /// <summary>
    /// Subscription tier for organization
    /// </summary>
    [JsonPropertyName("tier")]
    public string? Tier { get; set; }

    /// <summary>
    /// Optional org id prefix
    /// </summary>
    [JsonPropertyName("orgPrefix")]
    public string? OrgPrefix { get; set; }
}

/// <summary>
/// Response from creating or retrieving an organization
/// </summary>
public class OrganizationResponse
{
    /// <summary>
    /// Unique organization identifier
    /// </summary>
    [JsonPropertyName("orgId")]
    public string OrgId { get; set; } = string.Empty;

    /// <summary>
    /// Organization name
    /// </summary>
    [JsonPropertyName("orgName")]
    public string OrgName { get; set; } = string.Empty;

    /// <summary>
    /// Organization region
    /// </summary>
    [JsonPropertyName("orgRegion")]
    public string OrgRegion { get; set; } = string.Empty;

    /// <summary>
    /// Subscription tier
    /// </summary>
    [JsonPropertyName("tier")]
    public string? Tier { get; set; }

    /// <summary>
    /// Creation timestamp
    /// </summary>
    [JsonPropertyName("createdAt")]
    public DateTimeOffset? CreatedAt { get; set; }

    /// <summary>
    /// Last update timestamp
    /// </summary>
    [JsonPropertyName("updatedAt")]
    public DateTimeOffset? UpdatedAt { get; set; }

    /// <summary>
    /// Organization enabled status
    /// </summary>
    [JsonPropertyName("isEnabled")]
    public bool IsEnabled { get; set; }

    /// <summary>
    /// Number of active devices
    /// </summary>
    [JsonPropertyName("activeDevices")]
    public int ActiveDevices { get; set; }

    /// <summary>
    /// Total licenses available
    /// </summary>
    [JsonPropertyName("totalLicenses")]
    public int TotalLicenses { get; set; }
}

/// <summary>
/// Request to create a new license
/// </summary>
public class CreateLicenseRequest
{
    [JsonPropertyName("orgId")]
    public string? OrgId { get; set; }

    /// <summary>
    /// Optional cap on number of devices for the license
    /// </summary>
    [JsonPropertyName("maxDevices")]
    public int? MaxDevices { get; set; }

    /// <summary>
    /// Optional explicit credit capacity for the license
    /// </summary>
    [JsonPropertyName("creditsRemaining")]
    public int? CreditsRemaining { get; set; }

    /// <summary>
    /// Optional expiration timestamp
    /// </summary>
    [JsonPropertyName("expiresAt")]
    public DateTimeOffset? ExpiresAt { get; set; }

    /// <summary>
    /// Optional drawdown unit
    /// </summary>
    [JsonPropertyName("unitType")]
    public string? UnitType { get; set; }
}

/// <summary>
/// Request to replace the configured key value for an existing license record
/// </summary>
public class RotateLicenseRequest
{
    /// <summary>
    /// Optional cap on number of devices for the rotated license
    /// </summary>
    [JsonPropertyName("maxDevices")]
    public int? MaxDevices { get; set; }

    /// <summary>
    /// Optional explicit credit capacity for the rotated license
    /// </summary>
    [JsonPropertyName("creditsRemaining")]
    public int? CreditsRemaining { get; set; }

    /// <summary>
    /// Optional expiration timestamp
    /// </summary>
    [JsonPropertyName("expiresAt")]
    public DateTimeOffset? ExpiresAt { get; set; }

    /// <summary>
    /// Optional drawdown unit
    /// </summary>
    [JsonPropertyName("unitType")]
    public string? UnitType { get; set; }
}

/// <summary>
/// Response from creating or retrieving a license
/// </summary>
public class LicenseResponse
{
    /// <summary>
    /// Unique license identifier
    /// </summary>
    [JsonPropertyName("licenseId")]
    public string LicenseId { get; set; } = string.Empty;

    /// <summary>
    /// License key to share with devices
    /// </summary>
    [JsonPropertyName("licenseKey")]
    public string LicenseKey { get; set; } = string.Empty;

    /// <summary>
    /// Whether the license is active
    /// </summary>
    [JsonPropertyName("isActive")]
    public bool IsActive { get; set; }

    /// <summary>
    /// Expiration timestamp
    /// </summary>
    [JsonPropertyName("expiresAt")]
    public DateTimeOffset? ExpiresAt { get; set; }

    /// <summary>
    /// Credits remaining on the license
    /// </summary>
    [JsonPropertyName("creditsRemaining")]
    public int? CreditsRemaining { get; set; }

    /// <summary>
    /// Maximum devices allowed
    /// </summary>
    [JsonPropertyName("maxDevices")]
    public int? MaxDevices { get; set; }

    /// <summary>
    /// Drawdown unit
    /// </summary>
    [JsonPropertyName("unitType")]
    public string? UnitType { get; set; }

    /// <summary>
    /// Previous license identifier when this license was created by key rotation
    /// </summary>
    [JsonPropertyName("rotatedFrom")]
    public string? RotatedFrom { get; set; }

    /// <summary>
    /// Number of devices registered with this license
    /// </summary>
    [JsonPropertyName("registeredDevices")]
    public int RegisteredDevices { get; set; }

    /// <summary>
    /// License creation timestamp
    /// </summary>
    [JsonPropertyName("createdAt")]
    public DateTimeOffset? CreatedAt { get; set; }

    /// <summary>
    /// Organization id linked to this license
    /// </summary>
    [JsonPropertyName("orgId")]
    public string? OrgId { get; set; }
}

/// <summary>
/// Table storage entity for device scans/telemetry
/// </summary>
public class TelemetryEntity
{
    [JsonPropertyName("PartitionKey")]
    public string PartitionKey { get; set; } = string.Empty;

    [JsonPropertyName("RowKey")]
    public string RowKey { get; set; } = string.Empty;

    [JsonPropertyName("Timestamp")]
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("DeviceId")]
    public string? DeviceId { get; set; }

    [JsonPropertyName("OrgId")]
    public string? OrgId { get; set; }
}

/// <summary>
/// Request to seed a test organization with known credentials
/// </summary>
public class CreateTestOrgRequest
{
    /// <summary>
    /// Organization ID to use
    /// </summary>
    [JsonPropertyName("orgId")]
    public string OrgId { get; set; } = string.Empty;

    /// <summary>
    /// Organization name
    /// </summary>
    [JsonPropertyName("orgName")]
    public string OrgName { get; set; } = string.Empty;

    /// <summary>
    /// Owner email
    /// </summary>
    [JsonPropertyName("ownerEmail")]
    public string OwnerEmail { get; set; } = string.Empty;

    /// <summary>
    /// License key to create
    /// </summary>
    [JsonPropertyName("licenseKey")]
    public string LicenseKey { get; set; } = string.Empty;

    /// <summary>
    /// Number of seats/devices to allow
    /// </summary>
    [JsonPropertyName("seats")]
    public int Seats { get; set; } = 20;
}

/// <summary>
/// Response from authenticated user profile lookup.
/// </summary>
public class CurrentUserResponse
{
    /// <summary>
    /// Authenticated user profile.
    /// </summary>
    [JsonPropertyName("user")]
    public UserProfileInfo User { get; set; } = new();

    /// <summary>
    /// Organizations linked to the user.
    /// </summary>
    [JsonPropertyName("orgs")]
    public List<OrganizationInfo> Orgs { get; set; } = new();

    /// <summary>
    /// Pagination metadata.
    /// </summary>
    [JsonPropertyName("pagination")]
    public PaginationInfo? Pagination { get; set; }
}

/// <summary>
/// Organization membership summary for authenticated user.
/// </summary>
public class OrganizationInfo
{
    /// <summary>
    /// Organization identifier.
    /// </summary>
    [JsonPropertyName("orgId")]
    public string OrgId { get; set; } = string.Empty;

    /// <summary>
    /// Organization display name.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Membership role.
    /// </summary>
    [JsonPropertyName("role")]
    public string? Role { get; set; }

    /// <summary>
    /// Type of organization.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    /// <summary>
    /// Number of devices registered under this organization.
    /// </summary>
    [JsonPropertyName("deviceCount")]
    public int DeviceCount { get; set; }

    /// <summary>
    /// Name of the primary device.
    /// </summary>
    [JsonPropertyName("primaryDeviceName")]
    public string? PrimaryDeviceName { get; set; }

    /// <summary>
    /// Total licensed seats for this organization.
    /// </summary>
    [JsonPropertyName("totalSeats")]
    public int TotalSeats { get; set; }

    /// <summary>
    /// Owner email address.
    /// </summary>
    [JsonPropertyName("ownerEmail")]
    public string? OwnerEmail { get; set; }

    /// <summary>
    /// Total credits available in license.
    /// </summary>
    [JsonPropertyName("totalCredits")]
    public int TotalCredits { get; set; }

    /// <summary>
    /// Remaining credits in license.
    /// </summary>
    [JsonPropertyName("remainingCredits")]
    public int RemainingCredits { get; set; }

    /// <summary>
    /// Organization enabled status.
    /// </summary>
    [JsonPropertyName("isEnabled")]
    public bool IsEnabled { get; set; }

    /// <summary>
    /// License type.
    /// </summary>
    [JsonPropertyName("licenseType")]
    public string? LicenseType { get; set; }

    /// <summary>
    /// License tier/plan.
    /// </summary>
    [JsonPropertyName("licenseTier")]
    public string? LicenseTier { get; set; }

    /// <summary>
    /// Package key when known.
    /// </summary>
    [JsonPropertyName("packageKey")]
    public string? PackageKey { get; set; }

    /// <summary>
    /// Add-ons attached to the organization license.
    /// </summary>
    [JsonPropertyName("addOns")]
    public IReadOnlyList<string> AddOns { get; set; } = Array.Empty<string>();
}

/// <summary>
/// Batch device get request for console bulk retrieval.
/// </summary>
public class BatchDeviceGetRequest
{
    /// <summary>
    /// Organization scope for all requested devices.
    /// </summary>
    [JsonPropertyName("orgId")]
    public string? OrgId { get; set; }

    /// <summary>
    /// Device identifiers to retrieve.
    /// </summary>
    [JsonPropertyName("deviceIds")]
    public List<string> DeviceIds { get; set; } = new();
}

/// <summary>
/// Batch device new-state request for console bulk actions.
/// </summary>
public class BatchDeviceStateRequest
{
    /// <summary>
    /// Organization scope for all requested devices.
    /// </summary>
    [JsonPropertyName("orgId")]
    public string? OrgId { get; set; }

    /// <summary>
    /// Device identifiers to update.
    /// </summary>
    [JsonPropertyName("deviceIds")]
    public List<string> DeviceIds { get; set; } = new();

    /// <summary>
    /// Requested device state value.
    /// </summary>
    [JsonPropertyName("newState")]
    public string NewState { get; set; } = string.Empty;

    /// <summary>
    /// Optional reason text.
    /// </summary>
    [JsonPropertyName("reason")]
    public string? Reason { get; set; }
}

/// <summary>
/// Batch license get request.
/// </summary>
public class BatchLicenseGetRequest
{
    /// <summary>
    /// Requested license keys.
    /// </summary>
    [JsonPropertyName("licenseKeys")]
    public List<string> LicenseKeys { get; set; } = new();
}

/// <summary>
/// Batch license validation request.
/// </summary>
public class BatchLicenseValidationRequest
{
    /// <summary>
    /// Requested license keys.
    /// </summary>
    [JsonPropertyName("licenseKeys")]
    public List<string> LicenseKeys { get; set; } = new();
}

public class DashboardResponse
{
    [JsonPropertyName("securityScore")]
    public int SecurityScore { get; set; }

    [JsonPropertyName("grade")]
    public string Grade { get; set; } = string.Empty;

    [JsonPropertyName("lastScan")]
    public string LastScan { get; set; } = string.Empty;

    [JsonPropertyName("nextScan")]
    public string NextScan { get; set; } = string.Empty;

    /// <summary>
    /// Scoring model identifier (e.g. <c>canonical-v1</c>)
    /// </summary>
    [JsonPropertyName("scoreModelVersion")]
    public string ScoreModelVersion { get; set; } = "canonical-v1";

    [JsonPropertyName("inventory")]
    public InventoryStats Inventory { get; set; } = default!;

    [JsonPropertyName("devices")]
    public DeviceCountSummary Devices { get; set; } = new();

    [JsonPropertyName("threats")]
    public ThreatSummary Threats { get; set; } = new();

    [JsonPropertyName("compliance")]
    public ComplianceSummary Compliance { get; set; } = new();

    [JsonPropertyName("alerts")]
    public List<SecurityAlert> Alerts { get; set; } = new();

    [JsonPropertyName("recentDevices")]
    public List<RecentDevice> RecentDevices { get; set; } = new();

    [JsonPropertyName("coverage")]
    public CoverageSummary Coverage { get; set; } = new();

    [JsonPropertyName("actions")]
    public List<DashboardAction> Actions { get; set; } = new();

    /// <summary>
    /// Most affected apps across the fleet.
    /// </summary>
    [JsonPropertyName("topVulnerableApps")]
    public List<VulnerableApp> TopVulnerableApps { get; set; } = new();

    [JsonPropertyName("license")]
    public LicenseInfo License { get; set; } = default!;

    /// <summary>
    /// Recent remediation velocity metrics, if any.
    /// </summary>
    [JsonPropertyName("remediationMetrics")]
    public RemediationSpeedMetrics? RemediationMetrics { get; set; }

    [JsonPropertyName("freshness")]
    public SnapshotFreshness Freshness { get; set; } = default!;

    [JsonPropertyName("generatedAt")]
    public string GeneratedAt { get; set; } = string.Empty;
}

public class SnapshotFreshness
{
    [JsonPropertyName("strategy")]
    public string Strategy { get; set; } = "snapshot-baseline";

    [JsonPropertyName("snapshotAsOf")]
    public DateTimeOffset SnapshotAsOf { get; set; }

    [JsonPropertyName("liveWindowStartUtc")]
    public DateTimeOffset LiveWindowStartUtc { get; set; }

    [JsonPropertyName("liveWindowEndUtc")]
    public DateTimeOffset LiveWindowEndUtc { get; set; }

    [JsonPropertyName("degradedThresholdHours")]
    public int DegradedThresholdHours { get; set; } = 6;

    [JsonPropertyName("liveMerged")]
    public bool LiveMerged { get; set; }

    [JsonPropertyName("degraded")]
    public bool Degraded { get; set; }

    [JsonPropertyName("mergePolicyVersion")]
    public string MergePolicyVersion { get; set; } = "swe-v1";
}
