/*
 * Declares four serializable shapes: ThreatSummary for threat counts, DeviceHealthStatus for one
 * device's health classification and scores, SecurityPostureSnapshot, which bundles a score and
 * grade with a ThreatSummary, compliance, coverage and remediation data, and CveSummary for CVE
 * counts by severity. Each property is bound to a fixed camelCase JSON name, so the attribute
 * strings, not the C# names, define the wire format. The types only carry values; none of them
 * computes or checks anything.
 */
using System.Text.Json.Serialization;

namespace Common.Models;

/// <summary>
/// Groups four families of counts: open threats by severity, mitigated threats by severity, unique
/// CVE counts by severity, and affected-device counts; all are ints defaulting to 0.
/// </summary>
public class ThreatSummary
{
    [JsonPropertyName("critical")]
    public int Critical { get; set; }

    [JsonPropertyName("high")]
    public int High { get; set; }

    [JsonPropertyName("medium")]
    public int Medium { get; set; }

    [JsonPropertyName("low")]
    public int Low { get; set; }

    [JsonPropertyName("total")]
    public int Total { get; set; }

    [JsonPropertyName("mitigatedCritical")]
    public int MitigatedCritical { get; set; }

    [JsonPropertyName("mitigatedHigh")]
    public int MitigatedHigh { get; set; }

    [JsonPropertyName("mitigatedMedium")]
    public int MitigatedMedium { get; set; }

    [JsonPropertyName("mitigatedLow")]
    public int MitigatedLow { get; set; }

    [JsonPropertyName("mitigatedTotal")]
    public int MitigatedTotal { get; set; }

    [JsonPropertyName("kevCount")]
    public int KevCount { get; set; }

    /// <summary>
    /// Kept as fields separate from Critical, High, Medium and Low, so the two sets can hold
    /// different values; nothing in this class ties them together.
    /// </summary>
    [JsonPropertyName("uniqueCriticalCveCount")]
    public int UniqueCriticalCveCount { get; set; }

    [JsonPropertyName("uniqueHighCveCount")]
    public int UniqueHighCveCount { get; set; }

    [JsonPropertyName("uniqueMediumCveCount")]
    public int UniqueMediumCveCount { get; set; }

    [JsonPropertyName("uniqueLowCveCount")]
    public int UniqueLowCveCount { get; set; }

    [JsonPropertyName("affectedDeviceCount")]
    public int AffectedDeviceCount { get; set; }

    [JsonPropertyName("affectedDevicesCritical")]
    public int AffectedDevicesCritical { get; set; }

    [JsonPropertyName("affectedDevicesHigh")]
    public int AffectedDevicesHigh { get; set; }
}

public class DeviceHealthStatus
{
    [JsonPropertyName("status")]
    public string Status { get; set; } = "unknown"; // online, stale, offline, disabled, unknown

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    /// <summary>
    /// These minute values are nullable, so a device with no recorded signal keeps null rather than
    /// a misleading 0.
    /// </summary>
    [JsonPropertyName("heartbeatMinutes")]
    public double? HeartbeatMinutes { get; set; }

    [JsonPropertyName("telemetryMinutes")]
    public double? TelemetryMinutes { get; set; }

    [JsonPropertyName("signalMinutes")]
    public double? SignalMinutes { get; set; }

    [JsonPropertyName("hasSplitBrain")]
    public bool HasSplitBrain { get; set; }

    /// <summary>Visibility dimension: Full, Partial, or None.</summary>
    [JsonPropertyName("visibilityState")]
    public string? VisibilityState { get; set; }

    /// <summary>Telemetry dimension: Healthy, Degraded, or Lost.</summary>
    [JsonPropertyName("telemetryState")]
    public string? TelemetryState { get; set; }

    /// <summary>Connectivity dimension: Online, Stale, or Offline.</summary>
    [JsonPropertyName("connectivityState")]
    public string? ConnectivityState { get; set; }

    /// <summary>License dimension: Subscribed, Expiring, or Lapsed.</summary>
    [JsonPropertyName("licenseState")]
    public string? LicenseState { get; set; }

    /// <summary>Visibility numeric score (0-100) before license multiplier.</summary>
    [JsonPropertyName("visibilityScore")]
    public int? VisibilityScore { get; set; }

    /// <summary>Telemetry numeric score (0-100) before license multiplier.</summary>
    [JsonPropertyName("telemetryScore")]
    public int? TelemetryScore { get; set; }

    /// <summary>License confidence multiplier.</summary>
    [JsonPropertyName("licenseMultiplier")]
    public double? LicenseMultiplier { get; set; }

    /// <summary>Base risk score before license multiplier.</summary>
    [JsonPropertyName("baseRiskScore")]
    public double? BaseRiskScore { get; set; }

    /// <summary>Ordered list of human-readable evidence lines backing this classification.</summary>
    [JsonPropertyName("evidence")]
    public List<DeviceHealthEvidenceItem>? Evidence { get; set; }
}

public class SecurityPostureSnapshot
{
    [JsonPropertyName("securityScore")]
    public int SecurityScore { get; set; }

    /// <summary>
    /// Defaults to the same "canonical-v1" string as SecurityScoreData.ScoreModelVersion, so both
    /// types report one model version unless a caller sets another.
    /// </summary>
    [JsonPropertyName("scoreModelVersion")]
    public string ScoreModelVersion { get; set; } = "canonical-v1";

    [JsonPropertyName("grade")]
    public string Grade { get; set; } = string.Empty;

    /// <summary>
    /// Threats, Compliance and Coverage are created on construction and are never null on a fresh
    /// instance, while RemediationMetrics stays null until assigned.
    /// </summary>
    [JsonPropertyName("threats")]
    public ThreatSummary Threats { get; set; } = new();

    [JsonPropertyName("compliance")]
    public ComplianceSummary Compliance { get; set; } = new();

    [JsonPropertyName("coverage")]
    public CoverageSummary Coverage { get; set; } = new();

    [JsonPropertyName("remediationMetrics")]
    public RemediationSpeedMetrics? RemediationMetrics { get; set; }

    /// <summary>
    /// Scan times are held as strings defaulting to empty, not as date types, so no date parsing or
    /// validation happens here.
    /// </summary>
    [JsonPropertyName("lastScan")]
    public string LastScan { get; set; } = string.Empty;

    [JsonPropertyName("nextScan")]
    public string NextScan { get; set; } = string.Empty;
}

public class CveSummary
{
    [JsonPropertyName("total")]
    public int Total { get; set; }

    [JsonPropertyName("critical")]
    public int Critical { get; set; }

    [JsonPropertyName("high")]
    public int High { get; set; }

    [JsonPropertyName("medium")]
    public int Medium { get; set; }

    [JsonPropertyName("low")]
    public int Low { get; set; }
}
