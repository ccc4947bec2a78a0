using System.Text.Json.Serialization;
using Common.Models;

namespace SharedLib.Telemetry;

/// <summary>Body of the heartbeat POST that <see cref="HeartbeatClient"/> sends to the cloud API.</summary>
public sealed class HeartbeatRequest
{
    [JsonPropertyName("deviceId")] public string DeviceId { get; set; } = string.Empty;
    [JsonPropertyName("authToken")] public string? AuthToken { get; set; }
    [JsonPropertyName("clientVersion")] public string? ClientVersion { get; set; }
    [JsonPropertyName("fqdn")] public string? Fqdn { get; set; }
    [JsonPropertyName("regionHint")] public string? RegionHint { get; set; }
    [JsonPropertyName("lastScanStart")] public DateTimeOffset? LastScanStart { get; set; }
    [JsonPropertyName("lastScanEnd")] public DateTimeOffset? LastScanEnd { get; set; }
    [JsonPropertyName("prevScanEnd")] public DateTimeOffset? PrevScanEnd { get; set; }
    [JsonPropertyName("lastScanTime")] public DateTimeOffset? LastScanTime { get; set; }
    [JsonPropertyName("installedAppCount")] public int? InstalledAppCount { get; set; }
    [JsonPropertyName("cveCount")] public int? CveCount { get; set; }
    [JsonPropertyName("machineName")] public string? MachineName { get; set; }
    [JsonPropertyName("operatingSystem")] public string? OperatingSystem { get; set; }
    [JsonPropertyName("osVersion")] public string? OSVersion { get; set; }
    [JsonPropertyName("architecture")] public string? Architecture { get; set; }
    [JsonPropertyName("lastUpdateSource")] public string? LastUpdateSource { get; set; }
    [JsonPropertyName("updaterLastCheckUtc")] public DateTimeOffset? UpdaterLastCheckUtc { get; set; }
    [JsonPropertyName("lastUpdateStatus")] public string? LastUpdateStatus { get; set; }
    [JsonPropertyName("lastUpdateTargetVersion")] public string? LastUpdateTargetVersion { get; set; }
    [JsonPropertyName("lastUpdateError")] public string? LastUpdateError { get; set; }
    [JsonPropertyName("lastUpdateAttemptUtc")] public DateTimeOffset? LastUpdateAttemptUtc { get; set; }
    [JsonPropertyName("patchStatus")] public HeartbeatPatchStatus? PatchStatus { get; set; }
    [JsonPropertyName("rebootPending")] public bool? RebootPending { get; set; }
    [JsonPropertyName("rebootPendingSinceUtc")] public DateTimeOffset? RebootPendingSinceUtc { get; set; }
    [JsonPropertyName("lastPatchAttemptUtc")] public DateTimeOffset? LastPatchAttemptUtc { get; set; }
    [JsonPropertyName("lastPatchResult")] public string? LastPatchResult { get; set; }
    [JsonPropertyName("nextPatchWindowUtc")] public DateTimeOffset? NextPatchWindowUtc { get; set; }
    [JsonPropertyName("commandExecutionResults")] public List<CommandExecutionAck>? CommandExecutionResults { get; set; }
    [JsonPropertyName("supportedCommandTypes")] public List<string>? SupportedCommandTypes { get; set; }
    [JsonPropertyName("telemetryStatus")] public string? TelemetryStatus { get; set; }
    [JsonPropertyName("complianceConfigVersion")] public string? ComplianceConfigVersion { get; set; }
    [JsonPropertyName("policyConfigVersion")] public string? PolicyConfigVersion { get; set; }
    [JsonPropertyName("configSignature")] public string? ConfigSignature { get; set; }
    [JsonPropertyName("protocolVersion")] public int ProtocolVersion { get; set; }
    [JsonPropertyName("consecutiveTelemetryUploadFailures")] public int ConsecutiveTelemetryUploadFailures { get; set; }
    [JsonPropertyName("configuredRing")] public string? ConfiguredRing { get; set; }
}

/// <summary>Patch and reboot state reported in the heartbeat.</summary>
public sealed class HeartbeatPatchStatus
{
    [JsonPropertyName("rebootPending")] public bool? RebootPending { get; set; }
    [JsonPropertyName("rebootPendingSinceUtc")] public DateTimeOffset? RebootPendingSinceUtc { get; set; }
    [JsonPropertyName("lastPatchAttemptUtc")] public DateTimeOffset? LastPatchAttemptUtc { get; set; }
    [JsonPropertyName("lastPatchResult")] public string? LastPatchResult { get; set; }
    [JsonPropertyName("nextPatchWindowUtc")] public DateTimeOffset? NextPatchWindowUtc { get; set; }
}
