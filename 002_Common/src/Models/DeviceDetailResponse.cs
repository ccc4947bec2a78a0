/*
 * Defines the JSON shape of a device detail response: the device itself plus telemetry, app and
 * CVE sections, with telemetry split into a latest summary, a history list and a list of per-field
 * changes.
 */
using System.Text.Json.Serialization;

namespace Common.Models;

public class DeviceDetailResponse
{
    [JsonPropertyName("device")]
    public DeviceResponse Device { get; set; } = new();

    /// <summary>
    /// Unlike Device, this and the Apps and Cves sections start as null despite default!, so code
    /// building a response must set them.
    /// </summary>
    [JsonPropertyName("telemetry")]
    public DeviceTelemetryDetail Telemetry { get; set; } = default!;

    [JsonPropertyName("apps")]
    public DeviceAppsDetail Apps { get; set; } = default!;

    [JsonPropertyName("cves")]
    public DeviceCvesDetail Cves { get; set; } = default!;

    [JsonPropertyName("etagSignature")]
    public string? ETagSignature { get; set; }

    [JsonPropertyName("cacheHint")]
    public string? CacheHint { get; set; }
}

public class DeviceTelemetryDetail
{
    [JsonPropertyName("latest")]
    public TelemetrySummary Latest { get; set; } = default!;

    [JsonPropertyName("history")]
    public List<TelemetrySummary> History { get; set; } = default!;

    [JsonPropertyName("changes")]
    public List<TelemetryChange> Changes { get; set; } = default!;
}

public class TelemetryChange
{
    [JsonPropertyName("timestamp")]
    public DateTimeOffset Timestamp { get; set; }

    [JsonPropertyName("field")]
    public string Field { get; set; } = string.Empty;

    /// <summary>
    /// Both values are nullable, so a change entry may carry neither side.
    /// </summary>
    [JsonPropertyName("oldValue")]
    public string? OldValue { get; set; }

    [JsonPropertyName("newValue")]
    public string? NewValue { get; set; }
}
