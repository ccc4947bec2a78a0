/*
 * Defines the dashboard payload and its parts. UnifiedDashboardResponse is the top-level object.
 * Its snapshot summary, score, health-score and hygiene sections hold numbers, grades and tiers,
 * QuickStatsData groups per-area stats, and ReportCardData records a generated report card and
 * when it was sent. Defaults are chosen so that a freshly constructed object serializes to a
 * complete shape: non-null strings, initialized nested objects, and timestamps taken from the UTC
 * clock at construction. Optional sections are nullable references that stay null until filled.
 * Every property is bound to a fixed camelCase JSON name.
 */
using System.Text.Json.Serialization;

namespace Common.Models;

public class SnapshotSummaryData
{
    /// <summary>
    /// Evaluated once per instance at construction, as the UTC date. An object created shortly
    /// before midnight UTC carries that day's date even if it is serialized after midnight.
    /// </summary>
    [JsonPropertyName("date")]
    public string Date { get; set; } = DateTime.UtcNow.ToString("yyyy-MM-dd");

    /// <summary>
    /// These flags default to false. They sit alongside the score fields, which default to 0, so a
    /// 0 score alone does not show whether that area's data was present.
    /// </summary>
    [JsonPropertyName("hasSecurity")]
    public bool HasSecurity { get; set; }

    [JsonPropertyName("hasCompliance")]
    public bool HasCompliance { get; set; }

    [JsonPropertyName("hasRemediation")]
    public bool HasRemediation { get; set; }

    [JsonPropertyName("hasRisk")]
    public bool HasRisk { get; set; }

    [JsonPropertyName("securityRiskScore")]
    public int SecurityRiskScore { get; set; }

    [JsonPropertyName("complianceScore")]
    public int ComplianceScore { get; set; }

    [JsonPropertyName("remediationVelocity")]
    public double RemediationVelocity { get; set; }

    [JsonPropertyName("criticalCves")]
    public int CriticalCves { get; set; }

    [JsonPropertyName("highCves")]
    public int HighCves { get; set; }
}

/// <summary>
/// ScoreDelta is a signed int and can be negative, and Trend defaults to "stable" until set.
/// </summary>
public class SecurityScoreData
{
    [JsonPropertyName("score")]
    public int Score { get; set; }

    [JsonPropertyName("scoreModelVersion")]
    public string ScoreModelVersion { get; set; } = "canonical-v1";

    [JsonPropertyName("grade")]
    public string Grade { get; set; } = string.Empty;

    [JsonPropertyName("scoreDelta")]
    public int ScoreDelta { get; set; }

    [JsonPropertyName("trend")]
    public string Trend { get; set; } = "stable";

    [JsonPropertyName("urgentActionCount")]
    public int UrgentActionCount { get; set; }

    [JsonPropertyName("criticalCveCount")]
    public int CriticalCveCount { get; set; }

    /// <summary>
    /// A decimal, unlike the int scores around it, so fractional percentages keep their exact
    /// decimal value.
    /// </summary>
    [JsonPropertyName("compliancePercent")]
    public decimal CompliancePercent { get; set; }

    [JsonPropertyName("riskScore")]
    public int RiskScore { get; set; }
}

/// <summary>
/// A fresh instance has a null Score but Grade "F" and InsuranceTier "At Risk", so an unscored
/// object reads as the lowest grade unless these fields are set together with Score.
/// </summary>
public class SecurityHealthScoreData
{
    [JsonPropertyName("score")]
    public int? Score { get; set; }

    [JsonPropertyName("grade")]
    public string Grade { get; set; } = "F";

    [JsonPropertyName("insuranceTier")]
    public string InsuranceTier { get; set; } = "At Risk";

    [JsonPropertyName("hasCriticalPenalty")]
    public bool HasCriticalPenalty { get; set; }

    [JsonPropertyName("isBootstrap")]
    public bool IsBootstrap { get; set; }

    [JsonPropertyName("narration")]
    public string Narration { get; set; } = string.Empty;

    [JsonPropertyName("narrationImpact")]
    public string NarrationImpact { get; set; } = string.Empty;

    /// <summary>
    /// The five sub-scores are constructed eagerly and are never null on a new instance.
    /// </summary>
    [JsonPropertyName("device")]
    public SubScoreData Device { get; set; } = new();

    [JsonPropertyName("software")]
    public SubScoreData Software { get; set; } = new();

    [JsonPropertyName("vulnerability")]
    public SubScoreData Vulnerability { get; set; } = new();

    [JsonPropertyName("response")]
    public SubScoreData Response { get; set; } = new();

    [JsonPropertyName("compliance")]
    public SubScoreData Compliance { get; set; } = new();
}

/// <summary>
/// Shares the null-score, "F" and "At Risk" defaults of SecurityHealthScoreData. Its component
/// scores are nullable ints, so a component with no data stays null rather than 0.
/// </summary>
public class CyberHygieneData
{
    [JsonPropertyName("score")]
    public int? Score { get; set; }

    [JsonPropertyName("grade")]
    public string Grade { get; set; } = "F";

    [JsonPropertyName("insuranceTier")]
    public string InsuranceTier { get; set; } = "At Risk";

    [JsonPropertyName("isBootstrap")]
    public bool IsBootstrap { get; set; }

    [JsonPropertyName("security")]
    public int? Security { get; set; }

    [JsonPropertyName("compliance")]
    public int? Compliance { get; set; }

    [JsonPropertyName("audit")]
    public int? Audit { get; set; }

    [JsonPropertyName("riskPosture")]
    public int? RiskPosture { get; set; }

    [JsonPropertyName("behavioralHygiene")]
    public int? BehavioralHygiene { get; set; }
}

public class QuickStatsData
{
    [JsonPropertyName("devices")]
    public DeviceQuickStats Devices { get; set; } = new();

    [JsonPropertyName("apps")]
    public AppQuickStats Apps { get; set; } = new();

    [JsonPropertyName("cves")]
    public CveQuickStats Cves { get; set; } = new();

    [JsonPropertyName("license")]
    public LicenseQuickStats License { get; set; } = new();
}

/// <summary>
/// Snapshots, Freshness, ReportCard, BillingNotice and HealthScore are nullable and stay null until
/// assigned. The remaining sections are constructed eagerly, so they are always present in a fresh
/// response.
/// </summary>
public class UnifiedDashboardResponse
{
    [JsonPropertyName("snapshots")]
    public SnapshotSummaryData? Snapshots { get; set; }

    /// <summary>
    /// Declared as object, so System.Text.Json serializes whatever runtime value is assigned. On
    /// deserialization it yields a JsonElement rather than a typed model.
    /// </summary>
    [JsonPropertyName("aiTrends")]
    public object? AiTrends { get; set; }

    [JsonPropertyName("velocitySnapshots")]
    public object? VelocitySnapshots { get; set; }

    [JsonPropertyName("freshness")]
    public SnapshotFreshness? Freshness { get; set; }

    [JsonPropertyName("reportCard")]
    public ReportCardData? ReportCard { get; set; }

    [JsonPropertyName("billingNotice")]
    public BillingNoticeData? BillingNotice { get; set; }

    [JsonPropertyName("healthScore")]
    public SecurityHealthScoreData? HealthScore { get; set; }

    [JsonPropertyName("securityScore")]
    public SecurityScoreData SecurityScore { get; set; } = new();

    [JsonPropertyName("cyberHygiene")]
    public CyberHygieneData CyberHygiene { get; set; } = new();

    [JsonPropertyName("quickStats")]
    public QuickStatsData QuickStats { get; set; } = new();

    [JsonPropertyName("businessOwner")]
    public BusinessOwnerData BusinessOwner { get; set; } = new();

    [JsonPropertyName("itAdmin")]
    public ItAdminData ItAdmin { get; set; } = new();

    [JsonPropertyName("securityPro")]
    public SecurityProData SecurityPro { get; set; } = new();

    [JsonPropertyName("aiContext")]
    public AiContextData AiContext { get; set; } = new();

    /// <summary>
    /// Set from DateTime.UtcNow when the response object is constructed, not when it is serialized.
    /// </summary>
    [JsonPropertyName("generatedAt")]
    public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;
}

public class ReportCardData
{
    [JsonPropertyName("score")]
    public int Score { get; set; }

    [JsonPropertyName("grade")]
    public string Grade { get; set; } = string.Empty;

    [JsonPropertyName("criticalCount")]
    public int CriticalCount { get; set; }

    [JsonPropertyName("highCount")]
    public int HighCount { get; set; }

    [JsonPropertyName("topActionText")]
    public string? TopActionText { get; set; }

    [JsonPropertyName("isKev")]
    public bool IsKev { get; set; }

    /// <summary>
    /// A nullable DateTimeOffset, unlike the response's non-null DateTime GeneratedAt, so a report
    /// card with no generation time serializes as null.
    /// </summary>
    [JsonPropertyName("generatedAt")]
    public DateTimeOffset? GeneratedAt { get; set; }

    [JsonPropertyName("triggerSource")]
    public string TriggerSource { get; set; } = string.Empty;

    /// <summary>
    /// EmailSentAt and WhatsAppSentAt stay null when no message was sent on that channel, and
    /// EmailRecipientCount defaults to 0.
    /// </summary>
    [JsonPropertyName("emailSentAt")]
    public DateTimeOffset? EmailSentAt { get; set; }

    [JsonPropertyName("emailRecipientCount")]
    public int EmailRecipientCount { get; set; }

    [JsonPropertyName("whatsAppSentAt")]
    public DateTimeOffset? WhatsAppSentAt { get; set; }
}
