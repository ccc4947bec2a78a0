using System.Text.Json.Serialization;

namespace Common.Models;

/// <summary>
/// Role-specific data for Business Owner / Executive persona.
/// Money + Risk + Action focus, minimal IT jargon, paired with AI insights panel.
/// </summary>
public class BusinessOwnerData
{
    [JsonPropertyName("todaysAction")]
    public TodaysActionData? TodaysAction { get; set; }

    [JsonPropertyName("topActions")]
    public List<SimpleAction> TopActions { get; set; } = new();

    [JsonPropertyName("complianceCard")]
    public ComplianceCard ComplianceCard { get; set; } = new();

    [JsonPropertyName("licenseCard")]
    public LicenseCard LicenseCard { get; set; } = new();

    [JsonPropertyName("riskSummary")]
    public RiskSummaryCard RiskSummary { get; set; } = new();

    [JsonPropertyName("businessTrends")]
    public BusinessTrendsData BusinessTrends { get; set; } = new();
}

public class TodaysActionData
{
    [JsonPropertyName("hasKev")]
    public bool HasKev { get; set; }

    [JsonPropertyName("appName")]
    public string AppName { get; set; } = string.Empty;

    /// <summary>Human-readable vuln category: "Remote Code Execution", "Memory Corruption", etc.</summary>
    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    /// <summary>"CRITICAL" or "HIGH" - no CVSS label unless HTML matches it</summary>
    [JsonPropertyName("severity")]
    public string Severity { get; set; } = string.Empty;

    [JsonPropertyName("deviceCount")]
    public int DeviceCount { get; set; }

    [JsonPropertyName("deviceNames")]
    public List<string> DeviceNames { get; set; } = new();

    /// <summary>Business-language explanation of why this matters - no technical CVE IDs</summary>
    [JsonPropertyName("whyItMatters")]
    public string WhyItMatters { get; set; } = string.Empty;

    /// <summary>Specific, imperative action - "Update X to version Y" not "Fix vulnerability"</summary>
    [JsonPropertyName("whatToDo")]
    public string WhatToDo { get; set; } = string.Empty;

    /// <summary>Numbered step-by-step instructions</summary>
    [JsonPropertyName("remediationSteps")]
    public List<string> RemediationSteps { get; set; } = new();

    /// <summary>Risk reduction % for the endpoint/device scope this action targets</summary>
    [JsonPropertyName("riskReductionPct")]
    public int RiskReductionPct { get; set; }

    /// <summary>Deep link to affected device detail page</summary>
    [JsonPropertyName("actionUrl")]
    public string ActionUrl { get; set; } = string.Empty;

    /// <summary>Current completion streak in days</summary>
    [JsonPropertyName("streakDays")]
    public int StreakDays { get; set; }

    [JsonPropertyName("longestStreak")]
    public int LongestStreak { get; set; }

    /// <summary>UTC timestamp for the most recent streak increment</summary>
    [JsonPropertyName("lastStreakIncrementUtc")]
    public DateTimeOffset? LastStreakIncrementUtc { get; set; }

    /// <summary>Description of previously completed action</summary>
    [JsonPropertyName("yesterdayResolvedApp")]
    public string? YesterdayResolvedApp { get; set; }

    /// <summary>Title of next pending action</summary>
    [JsonPropertyName("pendingAction")]
    public string? PendingAction { get; set; }
}

public class BusinessTrendsData
{
    [JsonPropertyName("storeInstalls")]
    public int StoreInstalls { get; set; }

    [JsonPropertyName("msiInstalls")]
    public int MsiInstalls { get; set; }

    [JsonPropertyName("storeStale24h")]
    public int StoreStale24h { get; set; }

    [JsonPropertyName("points")]
    public List<BusinessTrendPoint> Points { get; set; } = new();
}

public class BusinessTrendPoint
{
    [JsonPropertyName("date")]
    public string Date { get; set; } = string.Empty;

    [JsonPropertyName("storeInstalls")]
    public int StoreInstalls { get; set; }

    [JsonPropertyName("msiInstalls")]
    public int MsiInstalls { get; set; }

    [JsonPropertyName("storeStale24h")]
    public int StoreStale24h { get; set; }
}

/// <summary>
/// Pre-computed, plain-English action. 
/// No CVE IDs, no CVSS scores, no product codenames.
/// All fields must be readable by a non-IT business owner.
/// </summary>
public class SimpleAction
{
    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("urgency")]
    public string Urgency { get; set; } = string.Empty;   // CRITICAL | URGENT | IMPORTANT | MODERATE | OPTIONAL

    [JsonPropertyName("deviceCount")]
    public int DeviceCount { get; set; }

    /// <summary>Plain-English time string: "Today", "Within 3 days", "Within 2 weeks", "No deadline"</summary>
    [JsonPropertyName("deadlineText")]
    public string DeadlineText { get; set; } = string.Empty;

    /// <summary>Emoji icon for the card: 🛡️ for shield, 💾 for app/software, ⚡ for updates</summary>
    [JsonPropertyName("icon")]
    public string Icon { get; set; } = string.Empty;

    /// <summary>Deep link to the vuln, app, or device detail page</summary>
    [JsonPropertyName("actionUrl")]
    public string ActionUrl { get; set; } = string.Empty;

    /// <summary>Deadline date for the action, used for time-sensitive remediation tracking</summary>
    [JsonPropertyName("deadline")]
    public DateTime? Deadline { get; set; }

    /// <summary>Name of the primary affected device for single-device summary actions</summary>
    [JsonPropertyName("primaryDeviceName")]
    public string? PrimaryDeviceName { get; set; }

    /// <summary>Device ID for deep linking and analytics</summary>
    [JsonPropertyName("primaryDeviceId")]
    public string? PrimaryDeviceId { get; set; }

    /// <summary>Array of affected device hostnames for "View List" modal</summary>
    [JsonPropertyName("affectedDeviceNames")]
    public List<string>? AffectedDeviceNames { get; set; }

    /// <summary>First seen date for timeline context</summary>
    [JsonPropertyName("firstSeenDate")]
    public DateTime? FirstSeenDate { get; set; }

    /// <summary>Service business impact (HBI | MBI | LBI | unknown)</summary>
    [JsonPropertyName("businessImpact")]
    public string? BusinessImpact { get; set; }

    /// <summary>Reason why this action applies to service business impact tier</summary>
    [JsonPropertyName("businessImpactReason")]
    public string? BusinessImpactReason { get; set; }

    /// <summary>Count of devices with HBI tier (hosting critical services)</summary>
    [JsonPropertyName("hbiDeviceCount")]
    public int HbiDeviceCount { get; set; }

    /// <summary>Count of devices with MBI tier (user-facing services)</summary>
    [JsonPropertyName("mbiDeviceCount")]
    public int MbiDeviceCount { get; set; }

    /// <summary>Count of devices with LBI tier (staff workstations)</summary>
    [JsonPropertyName("lbiDeviceCount")]
    public int LbiDeviceCount { get; set; }

    /// <summary>Count of devices with unclassified business impact</summary>
    [JsonPropertyName("unclassifiedDeviceCount")]
    public int UnclassifiedDeviceCount { get; set; }

    /// <summary>Caveat disclaiming action for future devices if no critical devices affected</summary>
    [JsonPropertyName("contextCaveat")]
    public string? ContextCaveat { get; set; }
}

/// <summary>
/// Security Score gauge card - the single biggest decision-triggering number for executives.
/// </summary>
public class ComplianceCard
{
    [JsonPropertyName("percent")]
    public decimal Percent { get; set; }

    [JsonPropertyName("gapCount")]
    public int GapCount { get; set; }

    [JsonPropertyName("gapDescription")]
    public string GapDescription { get; set; } = string.Empty;

    /// <summary>Status: on_track | at_risk</summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;
}

/// <summary>
/// License status card.
/// </summary>
public class LicenseCard
{
    [JsonPropertyName("seatsUsed")]
    public int SeatsUsed { get; set; }

    [JsonPropertyName("seatsTotal")]
    public int SeatsTotal { get; set; }

    [JsonPropertyName("utilizationPercent")]
    public decimal UtilizationPercent { get; set; }

    [JsonPropertyName("daysRemaining")]
    public int DaysRemaining { get; set; }

    /// <summary>Status: warning | ok | critical</summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("renewalUrl")]
    public string? RenewalUrl { get; set; }
}

/// <summary>
/// "Here's what needs to happen" summary - overall risk and its top factors.
/// </summary>
public class RiskSummaryCard
{
    [JsonPropertyName("overallRisk")]
    public string OverallRisk { get; set; } = string.Empty;   // HIGH | MEDIUM | LOW

    [JsonPropertyName("riskScore")]
    public int RiskScore { get; set; }

    [JsonPropertyName("topRiskFactors")]
    public List<string> TopRiskFactors { get; set; } = new();
}
