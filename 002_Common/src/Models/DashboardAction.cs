/*
 * Defines two serializable shapes: DashboardAction, one recommended action carrying a call to
 * action, exploit signals, deadline and SLA state, a business-impact breakdown by device tier, and
 * the CVEs, devices and apps involved; and VulnerableApp, a per-application roll-up of CVE and
 * severity counts, device count and highest EPSS. JsonPropertyName pins each property to a fixed
 * camelCase JSON name, so renaming a C# property leaves the wire format unchanged, while editing
 * an attribute string changes it. Neither type holds any logic.
 */
using System.Text.Json.Serialization;

namespace Common.Models;

public class DashboardAction
{
    [JsonPropertyName("ctaLabel")]
    public string? CtaLabel { get; set; }

    [JsonPropertyName("ctaHref")]
    public string? CtaHref { get; set; }

    /// <summary>
    /// Nullable, so a missing EPSS value stays distinguishable from a real score of 0.
    /// </summary>
    [JsonPropertyName("epssScore")]
    public double? EpssScore { get; set; }

    [JsonPropertyName("hasExploit")]
    public bool HasExploit { get; set; }

    [JsonPropertyName("deadline")]
    public DateTimeOffset? Deadline { get; set; }

    [JsonPropertyName("sla")]
    public string? Sla { get; set; } // BREACHED, AT_RISK, ON_TRACK

    [JsonPropertyName("cveType")]
    public string? CveType { get; set; }

    [JsonPropertyName("firstSeenDate")]
    public DateTimeOffset? FirstSeenDate { get; set; }

    [JsonPropertyName("businessImpact")]
    public string? BusinessImpact { get; set; }

    [JsonPropertyName("businessImpactReason")]
    public string? BusinessImpactReason { get; set; }

    [JsonPropertyName("businessImpactMultiplier")]
    public double? BusinessImpactMultiplier { get; set; }

    /// <summary>
    /// The four tier counts are plain ints defaulting to 0, so an action with no tier data
    /// serializes as all zeros rather than as nulls.
    /// </summary>
    [JsonPropertyName("hbiDeviceCount")]
    public int HbiDeviceCount { get; set; }

    [JsonPropertyName("mbiDeviceCount")]
    public int MbiDeviceCount { get; set; }

    [JsonPropertyName("lbiDeviceCount")]
    public int LbiDeviceCount { get; set; }

    [JsonPropertyName("unclassifiedDeviceCount")]
    public int UnclassifiedDeviceCount { get; set; }

    /// <summary>Caveat when business impact is computed from partial device tag coverage.</summary>
    [JsonPropertyName("contextCaveat")]
    public string? ContextCaveat { get; set; }

    /// <summary>
    /// Title and Description default to empty strings, so a new instance never holds null in them.
    /// </summary>
    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("severity")]
    public string Severity { get; set; } = "info"; // critical, high, medium, low, info

    /// <summary>
    /// These lists start out empty rather than null, so a freshly constructed action can be
    /// appended to without a null check.
    /// </summary>
    [JsonPropertyName("cveIds")]
    public List<string> CveIds { get; set; } = new();

    [JsonPropertyName("affectedDevices")]
    public List<AffectedDeviceInfo> AffectedDevices { get; set; } = new();

    [JsonPropertyName("affectedApps")]
    public List<string> AffectedApps { get; set; } = new();
}

public class VulnerableApp
{
    [JsonPropertyName("appName")]
    public string AppName { get; set; } = string.Empty;

    [JsonPropertyName("cveCount")]
    public int CveCount { get; set; }

    [JsonPropertyName("criticalCount")]
    public int CriticalCount { get; set; }

    [JsonPropertyName("highCount")]
    public int HighCount { get; set; }

    [JsonPropertyName("deviceCount")]
    public int DeviceCount { get; set; }

    /// <summary>
    /// Unlike the nullable EpssScore above, this is a plain double defaulting to 0, so an app with
    /// no EPSS data cannot be told apart from one scored 0.
    /// </summary>
    [JsonPropertyName("maxEpss")]
    public double MaxEpss { get; set; }
}
