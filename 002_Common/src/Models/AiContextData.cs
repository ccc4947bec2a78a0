using System.Text.Json.Serialization;

namespace Common.Models;

/// <summary>
/// Thin AI context package passed from DashboardViewModelFactory to AiInsightService.
/// This carries only the distilled summary - NO raw SQL rows, NO Entra user properties.
/// Completely separate from the n8n webhook pipeline.
/// </summary>
public class AiContextData
{
    /// <summary>One-paragraph plain-text summary of the org's current security posture</summary>
    [JsonPropertyName("orgSummary")]
    public string OrgSummary { get; set; } = string.Empty;

    [JsonPropertyName("topConcerns")]
    public List<string> TopConcerns { get; set; } = new();

    [JsonPropertyName("suggestedQueries")]
    public List<string> SuggestedQueries { get; set; } = new();

    /// <summary>Role-specific metrics subset (avoids passing the whole object to Claude)</summary>
    [JsonPropertyName("metrics")]
    public Dictionary<string, object> Metrics { get; set; } = new();
}
