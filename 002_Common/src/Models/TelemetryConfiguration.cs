/*
 * Describes telemetry settings at three levels. TelemetryConfiguration is the global level and has
 * concrete defaults. OrgTelemetryConfiguration's nullable fields stand for no override, and every
 * field of DeviceTelemetryOverrides is nullable. All three use the same snake_case JSON keys for
 * the settings they share, such as sas_lifetime_hours and sas_scope.
 */
using System.Text.Json.Serialization;

namespace Common.Models;

public class TelemetryConfiguration
{
    // SAS token settings
    [JsonPropertyName("sas_lifetime_hours")]
    public double SasLifetimeHours { get; set; } = 6.0;

    /// <summary>
    /// The defaults give a six-hour lifetime and a three-hour threshold; the threshold is an int
    /// while the lifetime is a double.
    /// </summary>
    [JsonPropertyName("sas_rotation_threshold_hours")]
    public int SasRotationThresholdHours { get; set; } = 3;

    [JsonPropertyName("sas_scope")]
    public string SasScope { get; set; } = "PerOrg";

    // Ingest mode settings (EventHub vs DirectToTable)
    [JsonPropertyName("eventhub_enabled")]
    public bool EventHubEnabled { get; set; } = false;

    [JsonPropertyName("direct_to_table_enabled")]
    public bool DirectToTableEnabled { get; set; } = true;

    /// <summary>
    /// A free-form string with no check against the two enable flags above, which default to
    /// EventHub off and DirectToTable on.
    /// </summary>
    [JsonPropertyName("default_ingest_mode")]
    public string DefaultIngestMode { get; set; } = "DirectToTable";

    // Caching settings
    [JsonPropertyName("enable_org_level_caching")]
    public bool EnableOrgLevelCaching { get; set; } = true;

    // Data retention settings
    [JsonPropertyName("telemetry_retention_days")]
    public int TelemetryRetentionDays { get; set; } = 90;

    [JsonPropertyName("inventory_changelog_retention_days")]
    public int InventoryChangelogRetentionDays { get; set; } = 30;

    [JsonPropertyName("inventory_frozen_age_out_days")]
    public int InventoryFrozenAgeOutDays { get; set; } = 90;

    // Performance settings
    [JsonPropertyName("sas_cache_max_entries")]
    public int SasCacheMaxEntries { get; set; } = 1000;

    // Configuration metadata
    [JsonPropertyName("config_version")]
    public int ConfigVersion { get; set; } = 1;

    /// <summary>
    /// Initialised from DateTime.UtcNow at construction, so a payload without last_updated_utc gets
    /// the time the object was built or deserialized.
    /// </summary>
    [JsonPropertyName("last_updated_utc")]
    public DateTime LastUpdatedUtc { get; set; } = DateTime.UtcNow;

    [JsonPropertyName("updated_by")]
    public string? UpdatedBy { get; set; }
}

/// <summary>
/// Unlike the nullable overrides, TelemetryEnabled is a plain bool defaulting to true, so an org
/// record cannot leave it unset to inherit; it always states on or off.
/// </summary>
public class OrgTelemetryConfiguration
{
    // Org identification
    [JsonPropertyName("org_id")]
    public string OrgId { get; set; } = string.Empty;

    // Org-level overrides (null = use global config)
    [JsonPropertyName("sas_lifetime_hours")]
    public double? SasLifetimeHours { get; set; }

    [JsonPropertyName("sas_scope")]
    public string? SasScope { get; set; }

    [JsonPropertyName("ingest_mode")]
    public string? IngestMode { get; set; } // EventHub, DirectToTable, Hybrid

    [JsonPropertyName("retention_days")]
    public int? RetentionDays { get; set; }

    // Cost tracking overrides
    [JsonPropertyName("telemetry_enabled")]
    public bool TelemetryEnabled { get; set; } = true;

    // Metadata
    [JsonPropertyName("last_updated_utc")]
    public DateTime LastUpdatedUtc { get; set; } = DateTime.UtcNow;

    [JsonPropertyName("updated_by")]
    public string? UpdatedBy { get; set; }
}

/// <summary>
/// Every field is nullable, including telemetry_enabled, so a device record can leave any setting
/// unspecified.
/// </summary>
public class DeviceTelemetryOverrides
{
    [JsonPropertyName("sas_lifetime_hours")]
    public double? SasLifetimeHours { get; set; }

    [JsonPropertyName("sas_scope")]
    public string? SasScope { get; set; }

    [JsonPropertyName("ingest_mode")]
    public string? IngestMode { get; set; }

    [JsonPropertyName("telemetry_enabled")]
    public bool? TelemetryEnabled { get; set; }
}
