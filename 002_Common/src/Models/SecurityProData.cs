/*
 * Holds the security analyst's dashboard payload. SecurityProData is the root and groups a threat
 * summary, per-CVE rows, exploit intelligence rows, an attack surface breakdown and a timeline of
 * events. The types are System.Text.Json data holders with no behavior, and JsonPropertyName fixes
 * each camelCase key. Every list and nested object is created empty, so a new payload serializes
 * with empty arrays and objects instead of null. Counts and deltas are stored exactly as assigned,
 * and nothing here checks that they agree with the lists.
 */
using System.Text.Json.Serialization;

namespace Common.Models;

/// <summary>
/// Role-specific data for Security Analyst persona.
/// Deep vulnerability analysis, exploit intel, attack surface tracking.
/// </summary>
public class SecurityProData
{
    [JsonPropertyName("threatIntel")]
    public ThreatIntelSummary ThreatIntel { get; set; } = new();

    [JsonPropertyName("cveDetails")]
    public List<CveDetailedItem> CveDetails { get; set; } = new();

    [JsonPropertyName("exploitIntel")]
    public List<ExploitIntelItem> ExploitIntel { get; set; } = new();

    [JsonPropertyName("attackSurface")]
    public AttackSurfaceData AttackSurface { get; set; } = new();

    [JsonPropertyName("timeline")]
    public List<TimelineEventItem> Timeline { get; set; } = new();
}

public class ThreatIntelSummary
{
    [JsonPropertyName("criticalCveCount")]
    public int CriticalCveCount { get; set; }

    /// <summary>
    /// Delta fields are signed ints and may hold negative values; they are set independently of the
    /// counts they sit beside.
    /// </summary>
    [JsonPropertyName("criticalCveDelta")]
    public int CriticalCveDelta { get; set; }

    [JsonPropertyName("highCveCount")]
    public int HighCveCount { get; set; }

    [JsonPropertyName("highCveDelta")]
    public int HighCveDelta { get; set; }

    [JsonPropertyName("exploitCount")]
    public int ExploitCount { get; set; }

    [JsonPropertyName("activeExploitCount")]
    public int ActiveExploitCount { get; set; }

    [JsonPropertyName("highEpssCount")]
    public int HighEpssCount { get; set; }

    [JsonPropertyName("highEpssDelta")]
    public int HighEpssDelta { get; set; }

    /// <summary>Count of unique critical CVEs (by vuln ID) - used for filtered exports</summary>
    [JsonPropertyName("uniqueCriticalCveCount")]
    public int UniqueCriticalCveCount { get; set; }

    /// <summary>Count of unique high CVEs (by vuln ID) - used for filtered exports</summary>
    [JsonPropertyName("uniqueHighCveCount")]
    public int UniqueHighCveCount { get; set; }

    /// <summary>Total number of unique devices with critical or high vulnerabilities</summary>
    [JsonPropertyName("affectedDeviceCount")]
    public int AffectedDeviceCount { get; set; }

    /// <summary>Device count for critical-only vulnerabilities</summary>
    [JsonPropertyName("affectedDevicesCritical")]
    public int AffectedDevicesCritical { get; set; }

    /// <summary>Device count for high-only vulnerabilities</summary>
    [JsonPropertyName("affectedDevicesHigh")]
    public int AffectedDevicesHigh { get; set; }
}

public class CveDetailedItem
{
    [JsonPropertyName("cveId")]
    public string CveId { get; set; } = string.Empty;

    [JsonPropertyName("severity")]
    public string Severity { get; set; } = string.Empty;

    /// <summary>
    /// CvssScore is a decimal while EpssScore is a double, so both serialize as JSON numbers, but
    /// C# code that combines them needs an explicit cast.
    /// </summary>
    [JsonPropertyName("cvssScore")]
    public decimal CvssScore { get; set; }

    [JsonPropertyName("epssScore")]
    public double EpssScore { get; set; }

    /// <summary>
    /// HasKevExploit and ExploitedInWild are separate flags, so a row may set either one without
    /// the other.
    /// </summary>
    [JsonPropertyName("hasKevExploit")]
    public bool HasKevExploit { get; set; }

    [JsonPropertyName("exploitedInWild")]
    public bool ExploitedInWild { get; set; }

    [JsonPropertyName("deviceCount")]
    public int DeviceCount { get; set; }

    /// <summary>
    /// Nullable, so a CVE without a known publish date serializes as null rather than
    /// DateTime.MinValue.
    /// </summary>
    [JsonPropertyName("publishedDate")]
    public DateTime? PublishedDate { get; set; }

    [JsonPropertyName("affectedApps")]
    public List<string> AffectedApps { get; set; } = new();

    [JsonPropertyName("impactSummary")]
    public string? ImpactSummary { get; set; }

    [JsonPropertyName("mitigationAvailable")]
    public bool MitigationAvailable { get; set; }
}

public class ExploitIntelItem
{
    [JsonPropertyName("cveId")]
    public string CveId { get; set; } = string.Empty;

    [JsonPropertyName("exploitType")]
    public string ExploitType { get; set; } = string.Empty;

    [JsonPropertyName("exploitMaturity")]
    public string ExploitMaturity { get; set; } = string.Empty;

    [JsonPropertyName("kevListed")]
    public bool KevListed { get; set; }

    [JsonPropertyName("knownRansomwareUse")]
    public bool KnownRansomwareUse { get; set; }

    /// <summary>
    /// Empty by default, so an item with no named actors serializes as an empty array.
    /// </summary>
    [JsonPropertyName("threatActors")]
    public List<string> ThreatActors { get; set; } = new();

    [JsonPropertyName("firstSeen")]
    public DateTime? FirstSeen { get; set; }
}

public class AttackSurfaceData
{
    [JsonPropertyName("exposedServices")]
    public int ExposedServices { get; set; }

    [JsonPropertyName("criticalExposures")]
    public int CriticalExposures { get; set; }

    /// <summary>
    /// Each layer carries its own CVE and critical counts; ExposedServices and CriticalExposures
    /// above are separate figures and are not computed from these layers here.
    /// </summary>
    [JsonPropertyName("layers")]
    public List<AttackSurfaceLayer> Layers { get; set; } = new();
}

public class AttackSurfaceLayer
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("cveCount")]
    public int CveCount { get; set; }

    [JsonPropertyName("criticalCount")]
    public int CriticalCount { get; set; }

    [JsonPropertyName("riskLevel")]
    public string RiskLevel { get; set; } = string.Empty;
}

public class TimelineEventItem
{
    /// <summary>
    /// Non-nullable, so an event whose timestamp is never set serializes as DateTime.MinValue
    /// rather than null.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; set; }

    [JsonPropertyName("eventType")]
    public string EventType { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, unlike the severity on CveDetailedItem, so an event without a severity serializes
    /// as null.
    /// </summary>
    [JsonPropertyName("severity")]
    public string? Severity { get; set; }

    [JsonPropertyName("relatedCves")]
    public List<string> RelatedCves { get; set; } = new();
}
