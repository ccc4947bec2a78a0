/*
 * Holds per-organization policy settings that serialize to and from camelCase JSON, with property
 * initializers supplying the baseline values. LoadFromJson reads a whole document, while
 * MergeOverride copies a baseline by a serialize-and-deserialize round trip and then writes only
 * those override properties whose names and JSON value kinds match, normalizing the two mode
 * strings to their allowed pairs. ToJson and ComputeHash produce a compact JSON string and a
 * 16-hex-character SHA-256 prefix of it. PolicyConfigVersion is excluded from JSON, so any value
 * in it is lost whenever a copy is made through serialization.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Common.Constants;

/// <summary>
/// Server-driven policy configuration for a specific organization.
/// All fields are optional — missing fields keep client defaults.
/// </summary>
public sealed class OrgPolicyConfig
{
    // Scan intervals (hours)
    [JsonPropertyName("appScanIntervalHours")]
    public int AppScanIntervalHours { get; set; } = 6;

    /// <summary>
    /// Like every numeric setting, MergeOverride stores any integer here, including zero or
    /// negative values, since no range check is applied.
    /// </summary>
    [JsonPropertyName("complianceScanIntervalHours")]
    public int ComplianceScanIntervalHours { get; set; } = 24;

    /// <summary>
    /// Measured in minutes, unlike the hour-based scan intervals around it.
    /// </summary>
    [JsonPropertyName("telemetryUploadIntervalMinutes")]
    public int TelemetryUploadIntervalMinutes { get; set; } = 30;

    // Signature monitoring
    [JsonPropertyName("signatureStaleThresholdHours")]
    public int SignatureStaleThresholdHours { get; set; } = 6;

    // OS update monitoring interval (hours)
    [JsonPropertyName("osUpdateCheckIntervalHours")]
    public int OsUpdateCheckIntervalHours { get; set; } = 2;

    // Remediation policy (safe autopatch / maintenance windows)
    [JsonPropertyName("autoPatchMissingKbsEnabled")]
    public bool AutoPatchMissingKbsEnabled { get; set; } = false;

    // Preferred local hour to start remediation scans ("soft window")
    [JsonPropertyName("preferredUpdateWindowStartHourLocal")]
    public int PreferredUpdateWindowStartHourLocal { get; set; }

    /// <summary>
    /// With the start hour above defaulting to 0, the default 24-hour duration spans a whole day
    /// from midnight.
    /// </summary>
    [JsonPropertyName("preferredUpdateWindowDurationHours")]
    public int PreferredUpdateWindowDurationHours { get; set; } = 24;

    // Soft window = prefer but still run after grace; hard window = allow outside window too.
    [JsonPropertyName("maintenanceWindowMode")]
    public string MaintenanceWindowMode { get; set; } = "soft"; // soft | hard

    // Defender policy (server-driven, local enforcement)
    [JsonPropertyName("defenderDefinitionUpdateIntervalHours")]
    public int DefenderDefinitionUpdateIntervalHours { get; set; } = 1;

    [JsonPropertyName("defenderQuickScanIntervalHours")]
    public int DefenderQuickScanIntervalHours { get; set; } = 24;

    /// <summary>
    /// Read as an hour of day, but nothing here restricts input to 0–23.
    /// </summary>
    [JsonPropertyName("defenderFullScanHourLocal")]
    public int DefenderFullScanHourLocal { get; set; } = 12;

    /// <summary>
    /// Has an explicit false default, the same as the type default used by the uninitialized
    /// booleans below.
    /// </summary>
    [JsonPropertyName("defenderQuickScanOnThreatDetected")]
    public bool DefenderQuickScanOnThreatDetected { get; set; } = false;

    // Controller mode: monitor | enforce
    [JsonPropertyName("defenderPolicyMode")]
    public string DefenderPolicyMode { get; set; } = "monitor";

    // Desired-state scheduler fields (monitor: compute+emit; enforce: local applier may set scheduler)
    [JsonPropertyName("defenderManagedScheduledScansEnabled")]
    public bool DefenderManagedScheduledScansEnabled { get; set; } = true;

    /// <summary>
    /// Minutes, while the other Defender intervals are in hours.
    /// </summary>
    [JsonPropertyName("defenderPolicyEvaluationIntervalMinutes")]
    public int DefenderPolicyEvaluationIntervalMinutes { get; set; } = 15;

    [JsonPropertyName("defenderScheduledQuickScanHourLocal")]
    public int DefenderScheduledQuickScanHourLocal { get; set; } = 2;

    /// <summary>
    /// The numbering matches System.DayOfWeek, where Sunday is 0; values outside 0–6 are not
    /// rejected.
    /// </summary>
    [JsonPropertyName("defenderScheduledFullScanDay")]
    public int DefenderScheduledFullScanDay { get; set; } = 0; // 0=Sunday, 1=Monday, ..., 6=Saturday

    [JsonPropertyName("defenderScheduledFullScanHourLocal")]
    public int DefenderScheduledFullScanHourLocal { get; set; } = 3;

    /// <summary>
    /// A percentage, yet any integer from an override passes through, so values outside 0–100 reach
    /// callers unchanged.
    /// </summary>
    [JsonPropertyName("defenderScanCpuLoadFactorPercent")]
    public int DefenderScanCpuLoadFactorPercent { get; set; } = 30;

    /// <summary>
    /// No initializer, so this and the next setting default to false.
    /// </summary>
    [JsonPropertyName("defenderScanOnlyIfIdleEnabled")]
    public bool DefenderScanOnlyIfIdleEnabled { get; set; }

    [JsonPropertyName("defenderAllowCloudTriggeredCustomScan")]
    public bool DefenderAllowCloudTriggeredCustomScan { get; set; }

    // Local enforcement toggles (enforce mode only; monitor mode ignores apply paths)
    [JsonPropertyName("defenderEnforceScanCpuLoadFactor")]
    public bool DefenderEnforceScanCpuLoadFactor { get; set; } = true;

    [JsonPropertyName("defenderEnforceScanOnlyIfIdle")]
    public bool DefenderEnforceScanOnlyIfIdle { get; set; } = true;

    [JsonPropertyName("defenderEnforceScanScheduleDay")]
    public bool DefenderEnforceScanScheduleDay { get; set; } = true;

    // Hash of this config (computed, not serialized)
    [JsonIgnore]
    public string PolicyConfigVersion { get; set; } = "";

    /// <summary>
    /// Shared by LoadFromJson, the copy step in MergeOverride and ToJson. Case-insensitive matching
    /// lets LoadFromJson accept "AppScanIntervalHours" as well as "appScanIntervalHours", and
    /// output carries no whitespace.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };

    /// <summary>
    /// Properties missing from the JSON keep their initializer values; malformed JSON throws a
    /// JsonException rather than falling back to defaults.
    /// </summary>
    public static OrgPolicyConfig LoadFromJson(string json)
    {
        // A JSON literal null deserializes to null, which is replaced by an instance holding every
        // default.
        return JsonSerializer.Deserialize<OrgPolicyConfig>(json, SerializerOptions) ?? new OrgPolicyConfig();
    }

    /// <summary>
    /// Deep-merge: overlay non-null JSON properties onto server defaults.
    /// Only properties explicitly present in the override JSON replace defaults.
    /// </summary>
    public static OrgPolicyConfig MergeOverride(OrgPolicyConfig defaults, string orgOverrideJson)
    {
        // A blank override returns the caller's defaults instance itself, not a copy, so later
        // changes to the result also change defaults.
        if (string.IsNullOrWhiteSpace(orgOverrideJson))
            return defaults;

        // Any exception while parsing or reading values reaches the catch below, so one bad
        // property discards the entire override rather than only that field.
        try
        {
            using var overrideNode = JsonDocument.Parse(orgOverrideJson);
            // The round trip through JSON gives an independent copy, so writes below leave the
            // caller's defaults untouched; PolicyConfigVersion is ignored by serialization and
            // comes back empty.
            var merged = LoadFromJson(JsonSerializer.Serialize(defaults, SerializerOptions));

            // Properties are applied in document order, so a name that appears twice ends with its
            // later value. EnumerateObject throws when the root is not an object, such as an
            // array, which sends control to the catch.
            foreach (var prop in overrideNode.RootElement.EnumerateObject())
            {
                // Names are matched exactly and case-sensitively, unlike LoadFromJson; unknown
                // names, and values of the wrong kind such as the string "6", are skipped and the
                // copied default stays.
                switch (prop.Name)
                {
                    // GetInt32 throws for fractional or out-of-range numbers such as 6.5 or
                    // 3000000000, which aborts the whole merge through the catch; the same holds
                    // for every numeric case below.
                    case "appScanIntervalHours":
                        if (prop.Value.ValueKind == JsonValueKind.Number)
                            merged.AppScanIntervalHours = prop.Value.GetInt32();
                        break;
                    case "complianceScanIntervalHours":
                        if (prop.Value.ValueKind == JsonValueKind.Number)
                            merged.ComplianceScanIntervalHours = prop.Value.GetInt32();
                        break;
                    case "telemetryUploadIntervalMinutes":
                        if (prop.Value.ValueKind == JsonValueKind.Number)
                            merged.TelemetryUploadIntervalMinutes = prop.Value.GetInt32();
                        break;
                    case "signatureStaleThresholdHours":
                        if (prop.Value.ValueKind == JsonValueKind.Number)
                            merged.SignatureStaleThresholdHours = prop.Value.GetInt32();
                        break;
                    case "osUpdateCheckIntervalHours":
                        if (prop.Value.ValueKind == JsonValueKind.Number)
                            merged.OsUpdateCheckIntervalHours = prop.Value.GetInt32();
                        break;
                    // Only JSON true or false is accepted; the string "true" or the number 1
                    // leaves the copied default in place.
                    case "autoPatchMissingKbsEnabled":
                        if (prop.Value.ValueKind == JsonValueKind.True || prop.Value.ValueKind == JsonValueKind.False)
                            merged.AutoPatchMissingKbsEnabled = prop.Value.GetBoolean();
                        break;
                    case "preferredUpdateWindowStartHourLocal":
                        if (prop.Value.ValueKind == JsonValueKind.Number)
                            merged.PreferredUpdateWindowStartHourLocal = prop.Value.GetInt32();
                        break;
                    case "preferredUpdateWindowDurationHours":
                        if (prop.Value.ValueKind == JsonValueKind.Number)
                            merged.PreferredUpdateWindowDurationHours = prop.Value.GetInt32();
                        break;
                    // A JSON null has kind Null, not String, so it is skipped and the copied mode
                    // stays.
                    case "maintenanceWindowMode":
                        if (prop.Value.ValueKind == JsonValueKind.String)
                        {
                            // Any string other than "hard" in some casing becomes "soft": "HARD"
                            // gives "hard", while "strict" or an empty string gives "soft".
                            var raw = prop.Value.GetString();
                            merged.MaintenanceWindowMode =
                                string.Equals(raw, "hard", StringComparison.OrdinalIgnoreCase) ? "hard" : "soft";
                        }
                        break;
                    case "defenderDefinitionUpdateIntervalHours":
                        if (prop.Value.ValueKind == JsonValueKind.Number)
                            merged.DefenderDefinitionUpdateIntervalHours = prop.Value.GetInt32();
                        break;
                    case "defenderQuickScanIntervalHours":
                        if (prop.Value.ValueKind == JsonValueKind.Number)
                            merged.DefenderQuickScanIntervalHours = prop.Value.GetInt32();
                        break;
                    case "defenderFullScanHourLocal":
                        if (prop.Value.ValueKind == JsonValueKind.Number)
                            merged.DefenderFullScanHourLocal = prop.Value.GetInt32();
                        break;
                    case "defenderQuickScanOnThreatDetected":
                        if (prop.Value.ValueKind == JsonValueKind.True || prop.Value.ValueKind == JsonValueKind.False)
                            merged.DefenderQuickScanOnThreatDetected = prop.Value.GetBoolean();
                        break;
                    // Normalized the same way: only "enforce" in any casing stays enforce, and
                    // every other string gives "monitor".
                    case "defenderPolicyMode":
                        if (prop.Value.ValueKind == JsonValueKind.String)
                        {
                            var raw = prop.Value.GetString();
                            merged.DefenderPolicyMode =
                                string.Equals(raw, "enforce", StringComparison.OrdinalIgnoreCase) ? "enforce" : "monitor";
                        }
                        break;
                    case "defenderManagedScheduledScansEnabled":
                        if (prop.Value.ValueKind == JsonValueKind.True || prop.Value.ValueKind == JsonValueKind.False)
                            merged.DefenderManagedScheduledScansEnabled = prop.Value.GetBoolean();
                        break;
                    case "defenderPolicyEvaluationIntervalMinutes":
                        if (prop.Value.ValueKind == JsonValueKind.Number)
                            merged.DefenderPolicyEvaluationIntervalMinutes = prop.Value.GetInt32();
                        break;
                    case "defenderScheduledQuickScanHourLocal":
                        if (prop.Value.ValueKind == JsonValueKind.Number)
                            merged.DefenderScheduledQuickScanHourLocal = prop.Value.GetInt32();
                        break;
                    case "defenderScheduledFullScanDay":
                        if (prop.Value.ValueKind == JsonValueKind.Number)
                            merged.DefenderScheduledFullScanDay = prop.Value.GetInt32();
                        break;
                    case "defenderScheduledFullScanHourLocal":
                        if (prop.Value.ValueKind == JsonValueKind.Number)
                            merged.DefenderScheduledFullScanHourLocal = prop.Value.GetInt32();
                        break;
                    case "defenderScanCpuLoadFactorPercent":
                        if (prop.Value.ValueKind == JsonValueKind.Number)
                            merged.DefenderScanCpuLoadFactorPercent = prop.Value.GetInt32();
                        break;
                    case "defenderScanOnlyIfIdleEnabled":
                        if (prop.Value.ValueKind == JsonValueKind.True || prop.Value.ValueKind == JsonValueKind.False)
                            merged.DefenderScanOnlyIfIdleEnabled = prop.Value.GetBoolean();
                        break;
                    case "defenderAllowCloudTriggeredCustomScan":
                        if (prop.Value.ValueKind == JsonValueKind.True || prop.Value.ValueKind == JsonValueKind.False)
                            merged.DefenderAllowCloudTriggeredCustomScan = prop.Value.GetBoolean();
                        break;
                    case "defenderEnforceScanCpuLoadFactor":
                        if (prop.Value.ValueKind == JsonValueKind.True || prop.Value.ValueKind == JsonValueKind.False)
                            merged.DefenderEnforceScanCpuLoadFactor = prop.Value.GetBoolean();
                        break;
                    case "defenderEnforceScanOnlyIfIdle":
                        if (prop.Value.ValueKind == JsonValueKind.True || prop.Value.ValueKind == JsonValueKind.False)
                            merged.DefenderEnforceScanOnlyIfIdle = prop.Value.GetBoolean();
                        break;
                    case "defenderEnforceScanScheduleDay":
                        if (prop.Value.ValueKind == JsonValueKind.True || prop.Value.ValueKind == JsonValueKind.False)
                            merged.DefenderEnforceScanScheduleDay = prop.Value.GetBoolean();
                        break;
                }
            }

            // A new instance distinct from defaults, whose PolicyConfigVersion is empty even if
            // defaults had one set.
            return merged;
        }
        catch
        {
            // The catch takes every exception type and hands back the original defaults instance,
            // not a copy.
            return defaults; // Fail-closed: invalid override doesn't corrupt baseline
        }
    }

    /// <summary>
    /// PolicyConfigVersion is left out of the output, so a hash of this string does not depend on
    /// the version already stored.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, SerializerOptions);

    /// <summary>
    /// Any byte difference in the input, including whitespace or property order, gives a different
    /// hash; a null string makes the UTF-8 encoding throw.
    /// </summary>
    public static string ComputeHash(string json)
    {
        var bytes = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(json));
        // Keeps the first 16 of the 64 hex characters of the digest, that is 64 bits, lowercased;
        // this is the same scheme as CurrentProjectionKeys.Hash16.
        return Convert.ToHexString(bytes)[..16].ToLowerInvariant();
    }
}
