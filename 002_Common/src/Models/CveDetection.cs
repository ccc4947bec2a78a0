/*
 * Declares the data shapes for a camelCase heartbeat reply, CVE threat-intelligence records and a
 * health report, with no logic beyond a few read-through properties. HeartbeatResponseV2 and the
 * health types map each property to an explicit JSON name. CveThreatIntelligence and
 * ThreatIntelligenceData carry no attributes and take their names from the serializer's naming
 * policy. HealthData wraps a HealthResponse and a SystemSeedInfo and exposes three of the inner
 * health values at its own top level.
 */
namespace Common.Models;

/// <summary>
/// Every list and non-nullable string starts initialised, so a reply that omits commands or the IDs
/// still yields an empty list and empty strings rather than null.
/// </summary>
public class HeartbeatResponseV2
{
    [System.Text.Json.Serialization.JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("deviceState")]
    public string DeviceState { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("lastHeartbeat")]
    public DateTimeOffset LastHeartbeat { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("authToken")]
    public string? AuthToken { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("commands")]
    public List<DeviceCommand> Commands { get; set; } = new();

    [System.Text.Json.Serialization.JsonPropertyName("configSignature")]
    public string ConfigSignature { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("configChanged")]
    public bool ConfigChanged { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("licenseRotated")]
    public bool LicenseRotated { get; set; }

    /// <summary>
    /// Nullable and independent of LicenseRotated here; nothing in this class requires the key to
    /// be set when the flag is true.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("newLicenseKey")]
    public string? NewLicenseKey { get; set; }

    /// <summary>
    /// Kept as a nullable string, so an absent value reads as null rather than as a number.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("maxChangelogRowKeyAcked")]
    public string? MaxChangelogRowKeyAcked { get; set; }
}

/// <summary>
/// Every collection is created empty at construction, so callers can add to AffectedApplications,
/// Patches and the rest without a null check; ThreatIntel is the one nested object left null until
/// assigned.
/// </summary>
public class CveThreatIntelligence
{
    public string CveId { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public double CvssScore { get; set; }
    public string Description { get; set; } = string.Empty;
        
    // EPSS data
    public double EpssScore { get; set; }
    public double EpssPercentile { get; set; }
        
    // CVE metadata
    public DateTime Published { get; set; }
    public DateTime Updated { get; set; }
    public bool HasExploit { get; set; }
        
    // Affected systems
    public List<CveAffectedApp> AffectedApplications { get; set; } = new();
    public List<CveAffectedDevice> AffectedDevices { get; set; } = new();
        
    // Patching information
    public List<CvePatch> Patches { get; set; } = new();
    public List<CveReference> References { get; set; } = new();
        
    // Threat intelligence
    public ThreatIntelligenceData? ThreatIntel { get; set; }
    public List<string> RemediationLinks { get; set; } = new();
}

public class ThreatIntelligenceData
{
    public DateTime? FirstSeen { get; set; }
    public DateTime? LastSeen { get; set; }
    public List<string> Campaigns { get; set; } = new(); // Known campaigns using this CVE
    public List<string> KnownVulnerableVersions { get; set; } = new(); // Specific affected versions
    public string RemediationGuidance { get; set; } = string.Empty;
}

/// <summary>
/// Every property is nullable, so a reply that leaves out sections such as env or keyVault
/// deserializes with those members null.
/// </summary>
public class HealthResponse
{
    [System.Text.Json.Serialization.JsonPropertyName("status")]
    public string? Status { get; set; }
        
    [System.Text.Json.Serialization.JsonPropertyName("version")]
    public string? Version { get; set; }
        
    [System.Text.Json.Serialization.JsonPropertyName("deploymentTime")]
    public DateTime? DeploymentTime { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("env")]
    public HealthEnvironment? Env { get; set; }
        
    [System.Text.Json.Serialization.JsonPropertyName("clients")]
    public HealthClients? Clients { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("keyVault")]
    public HealthKeyVault? KeyVault { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("quick")]
    public bool? Quick { get; set; }
}

public class HealthData
{
    [System.Text.Json.Serialization.JsonPropertyName("health")]
    public HealthResponse? Health { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("systemSeed")]
    public SystemSeedInfo? SystemSeed { get; set; }

    // Top-level convenience properties for client access
    [System.Text.Json.Serialization.JsonPropertyName("status")]
    public string? Status => Health?.Status;

    /// <summary>
    /// These shortcuts and Status above have no setter. They are written when serializing, but a
    /// top-level status, version or deploymentTime in incoming JSON is not stored, and each reads
    /// null when Health is null.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("version")]
    public string? Version => Health?.Version;

    [System.Text.Json.Serialization.JsonPropertyName("deploymentTime")]
    public DateTime? DeploymentTime => Health?.DeploymentTime;
}

public class SystemSeedInfo
{
    [System.Text.Json.Serialization.JsonPropertyName("superUser")]
    public string? SuperUser { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("testBusinessOrg")]
    public string? TestBusinessOrg { get; set; }
    
    [System.Text.Json.Serialization.JsonPropertyName("testLicenseKey")]
    public string? TestLicenseKey { get; set; }
}

public class HealthClients
{
    [System.Text.Json.Serialization.JsonPropertyName("centralConfigured")]
    public bool CentralConfigured { get; set; }
        
    [System.Text.Json.Serialization.JsonPropertyName("telemetryConfigured")]
    public bool TelemetryConfigured { get; set; }
}

/// <summary>
/// Each environment key maps to a bool, so this shape reports only a flag per setting, never the
/// setting's value.
/// </summary>
public class HealthEnvironment
{
    [System.Text.Json.Serialization.JsonPropertyName("KEY_VAULT_URL")]
    public bool KeyVaultUrl { get; set; }
        
    [System.Text.Json.Serialization.JsonPropertyName("CENTRAL_STORAGE_ACCOUNT_NAME")]
    public bool CentralStorageAccountName { get; set; }
        
    [System.Text.Json.Serialization.JsonPropertyName("TELEMETRY_STORAGE_ACCOUNT_NAME")]
    public bool TelemetryStorageAccountName { get; set; }
}
