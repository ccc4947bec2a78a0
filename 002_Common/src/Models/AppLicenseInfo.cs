using System.Text.Json.Serialization;

namespace Common.Models;

/// <summary>
/// Stores license metadata for a specific appKey (normalized app+vendor).
/// Used to track expiry dates for Purchased applications with MSI/EXE installers
/// to show accurate Critical counts and license expiry warnings.
/// </summary>
public class AppLicenseInfo
{
    /// <summary>Normalized key: "Microsoft Visual C++|microsoft" (lowercase trimmed)</summary>
    [JsonPropertyName("appKey")]
    public string AppKey { get; set; } = string.Empty;

    /// <summary>"purchased" = installed via MSI/EXE requires license activation before use; "free" = store or legacy, no license management needed</summary>
    [JsonPropertyName("licenseType")]
    public string LicenseType { get; set; } = "unknown"; // "purchased" | "free"

    /// <summary>Expiry date for Purchased apps; null for Free apps</summary>
    [JsonPropertyName("expiryDate")]
    public DateTimeOffset? ExpiryDate { get; set; }

    /// <summary>User-entered notes about license (e.g., "Corporate license June 2025")</summary>
    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    /// <summary>Email of user who last updated license</summary>
    [JsonPropertyName("updatedBy")]
    public string? UpdatedBy { get; set; }

    /// <summary>Timestamp of last update</summary>
    [JsonPropertyName("updatedAt")]
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Request payload for updating app license information.
/// </summary>
public class SetAppLicenseRequest
{
    /// <summary>App name (to derive appKey). Normalized server-side.</summary>
    [JsonPropertyName("appName")]
    public string? AppName { get; set; }

    /// <summary>Vendor name (to derive appKey). Normalized server-side.</summary>
    [JsonPropertyName("vendor")]
    public string? Vendor { get; set; }

    /// <summary>"purchased" | "free"</summary>
    [JsonPropertyName("licenseType")]
    public string LicenseType { get; set; } = "unknown";

    /// <summary>Optional expiry date (ISO 8601); only relevant if LicenseType = "purchased"</summary>
    [JsonPropertyName("expiryDate")]
    public DateTimeOffset? ExpiryDate { get; set; }

    /// <summary>Optional notes</summary>
    [JsonPropertyName("notes")]
    public string? Notes { get; set; }
}
