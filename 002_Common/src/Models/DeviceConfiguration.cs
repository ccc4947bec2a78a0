using System.Text.Json.Serialization;
using Common.Constants;

namespace Common.Models;

public class HeartbeatResponseData
{
    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; }

    [JsonPropertyName("device_state")]
    public string DeviceState { get; set; }

    [JsonPropertyName("last_heartbeat")]
    public string LastHeartbeat { get; set; }

    [JsonPropertyName("auth_token")]
    public string? AuthToken { get; set; }

    [JsonPropertyName("device_configuration")]
    public DeviceConfiguration DeviceConfiguration { get; set; }

    [JsonPropertyName("config_signature")]
    public string ConfigSignature { get; set; }
    
    /// <summary>
    /// True if the config has changed since the client's last config_version.
    /// Clients should check this and apply new config when true.
    /// </summary>
    [JsonPropertyName("config_changed")]
    public bool ConfigChanged { get; set; } = false;

    /// <summary>
    /// True if a license key rotation occurred since the client's last rotation.
    /// When true, NewLicenseKey contains the fresh key that the client should persist.
    /// </summary>
    [JsonPropertyName("license_rotated")]
    public bool LicenseRotated { get; set; } = false;

    /// <summary>
    /// The new license key to use (only populated when LicenseRotated is true).
    /// </summary>
    [JsonPropertyName("new_license_key")]
    public string? NewLicenseKey { get; set; }
}

public class DeviceConfiguration
{
    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; }

    [JsonPropertyName("licenseType")]
    public string LicenseType { get; set; }

    [JsonPropertyName("orgId")]
    public string OrgId { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; }

    [JsonPropertyName("heartbeat_interval_minutes")]
    public int HeartbeatIntervalMinutes { get; set; } = SystemConfiguration.HEARTBEAT_INTERVAL_MINUTES;

    [JsonPropertyName("telemetry_enabled")]
    public bool TelemetryEnabled { get; set; } = true;

    [JsonPropertyName("features")]
    public DeviceFeatures Features { get; set; }

    [JsonPropertyName("sas_urls")]
    public SasUrls? SasUrls { get; set; }

    [JsonPropertyName("sas_expiry_hours")]
    public double SasExpiryHours { get; set; } = SystemConfiguration.SAS_TOKEN_DEFAULT_LIFETIME_HOURS;

    [JsonPropertyName("effective_config")]
    public Dictionary<string, object>? EffectiveConfig { get; set; }
}

public class SasUrls
{
    /// <summary>SAS URL for uploading performance telemetry</summary>
    [JsonPropertyName("performance")]
    public string? Performance { get; set; }
    /// <summary>SAS URL for uploading CVE signals</summary>
    [JsonPropertyName("signals")]
    public string? Signals { get; set; }
}

public class DeviceFeatures
{
    [JsonPropertyName("vulnerability_scanning")]
    public bool VulnerabilityScanning { get; set; } = true;

    [JsonPropertyName("telemetry_upload")]
    public bool TelemetryUpload { get; set; } = true;

    [JsonPropertyName("compliance_reporting")]
    public bool ComplianceReporting { get; set; } = false;
}
