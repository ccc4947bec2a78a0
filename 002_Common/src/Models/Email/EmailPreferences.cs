namespace Common.Models.Email;

/// <summary>
/// Email notification preferences per organization (event-type → on/off flags).
/// </summary>
public class EmailPreferences
{
    public string OrgId { get; set; } = string.Empty;
    public string OwnerEmail { get; set; } = string.Empty;
    public List<string> ReportRecipients { get; set; } = new();
    public bool SendToAllTeamMembers { get; set; } = false;
    public Dictionary<string, EventPreference> Preferences { get; set; } = new();
    /// <summary>Free-text, for example comma-separated +E.164 (routing only — never sensitive delivery payload).</summary>
    public string? OrgWhatsAppPhone { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string UpdatedBy { get; set; } = string.Empty;

    /// <summary>
    /// Compliance framework for policy status reports.
    /// Valid values: "Both", "A16_1_4_Only", "A18_5_2_Only".
    /// </summary>
    public string ComplianceFramework { get; set; } = "Both";
}

public class EventPreference
{
    public bool Enabled { get; set; } = true;
    public Dictionary<string, object>? Settings { get; set; }
}
