/*
 * Holds remediation timing statistics under camelCase JSON names, with no logic of its own.
 * Average and median are doubles in days, the under-7 and under-14-day shares are doubles, and the
 * counts and speed score are ints.
 */
using System.Text.Json.Serialization;

namespace Common.Models;

public class RemediationSpeedMetrics
{
    [JsonPropertyName("avgTimeToRemediateDays")]
    public double AvgTimeToRemediateDays { get; set; }
    
    [JsonPropertyName("medianTimeToRemediateDays")]
    public double MedianTimeToRemediateDays { get; set; }
    
    [JsonPropertyName("remediatedCount")]
    public int RemediatedCount { get; set; }
    
    [JsonPropertyName("totalTrackedCount")]
    public int TotalTrackedCount { get; set; }
    
    [JsonPropertyName("remediationSpeedScore")]
    public int RemediationSpeedScore { get; set; }
    
    [JsonPropertyName("percentageRemediatedUnder7Days")]
    public double PercentageRemediatedUnder7Days { get; set; }
    
    [JsonPropertyName("percentageRemediatedUnder14Days")]
    public double PercentageRemediatedUnder14Days { get; set; }
}
