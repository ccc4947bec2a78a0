/*
 * Defines plain data shapes for device telemetry: CVE findings, performance samples, machine
 * inventory and heartbeats. None carry JSON attributes, so serialized names follow the
 * serializer's naming policy. Non-nullable strings start empty and arrays start as Array.Empty.
 * Each class has a RawData dictionary, created empty, for extra key/value pairs beside the typed
 * fields.
 */
namespace Common.Models;

/// <summary>
/// IsPatched is a plain bool and PatchedAt a separate nullable time; nothing here keeps the two
/// consistent.
/// </summary>
public class CveTelemetryData
{
    public string DeviceId { get; set; } = string.Empty;
    
    public string CveId { get; set; } = string.Empty;
    
    public DateTimeOffset DetectedAt { get; set; }
    
    public string Severity { get; set; } = string.Empty;
    
    public double CvssScore { get; set; }
    
    public string AffectedProduct { get; set; } = string.Empty;
    
    public bool IsPatched { get; set; }
    
    public string? AppStatus { get; set; }
    
    public DateTimeOffset? PatchedAt { get; set; }

    /// <summary>
    /// A single nullable string, so more than one technique has to share this one value.
    /// </summary>
    public string? MitreTechniques { get; set; }

    public Dictionary<string, object> RawData { get; set; } = new();
}

/// <summary>
/// Memory and disk sizes are named in megabytes, and the network counters are doubles rather than
/// integer counts.
/// </summary>
public class PerfTelemetryData
{
    public string DeviceId { get; set; } = string.Empty;
    
    public double CpuUsagePercent { get; set; }
    
    public double MemoryMb { get; set; }
    
    public double TotalRamMb { get; set; }
    
    public double DiskSizeMb { get; set; }
    
    public double DiskAppSizeMb { get; set; }
    
    public double DiskIntelSizeMb { get; set; }
    
    public double NetworkBytesSent { get; set; }
    
    public double NetworkBytesReceived { get; set; }
    
    public double NetworkRequests { get; set; }
    
    public double NetworkFailures { get; set; }
    
    public DateTimeOffset Timestamp { get; set; }

    /// <summary>
    /// The window bounds are optional, while Timestamp above is not nullable and holds the default
    /// DateTimeOffset when never set.
    /// </summary>
    public DateTimeOffset? WindowStart { get; set; }

    public DateTimeOffset? WindowEnd { get; set; }

    public double? SystemUptimeSeconds { get; set; }

    public DateTimeOffset? SystemStartUtc { get; set; }
    
    public Dictionary<string, object> RawData { get; set; } = new();
}

/// <summary>
/// Some sizes appear in two units that are set independently: TotalRamGb is an int and TotalRamMb a
/// long, and TotalDiskGb is an int while SystemDriveSizeGb is a long.
/// </summary>
public class MachineTelemetryData
{
    public string DeviceId { get; set; } = string.Empty;
    
    public string RowKey { get; set; } = string.Empty;
    
    public string OsName { get; set; } = string.Empty;
    
    public string OsVersion { get; set; } = string.Empty;
    
    public string OsBuild { get; set; } = string.Empty;
    
    public string OsEdition { get; set; } = string.Empty;
    
    public string CpuArch { get; set; } = string.Empty;
    
    public int CpuCores { get; set; }
    
    public double CpuGHz { get; set; }
    
    public int TotalRamGb { get; set; }
    
    public int TotalDiskGb { get; set; }
    
    public int GpuRamMb { get; set; }
    
    public long NetworkSpeedMbps { get; set; }
    
    public bool IsMeteredConnection { get; set; }
    
    public int PublicIpCount { get; set; }
    
    public int PrivateIpCount { get; set; }
    
    public int GatewayCount { get; set; }
    
    public int WirelessInterfaces { get; set; }
    
    public int EthernetInterfaces { get; set; }
    
    public int VpnInterfaces { get; set; }
    
    public int UniqueIpCount { get; set; }
    
    public bool ApipaPresent { get; set; }
    
    public long SystemDriveSizeGb { get; set; }
    
    public string GpuName { get; set; } = string.Empty;
    
    public string CpuName { get; set; } = string.Empty;
    
    public long TotalRamMb { get; set; }
    
    public string ConnectionType { get; set; } = string.Empty;
    
    public string ProxyType { get; set; } = string.Empty;
    
    /// <summary>
    /// These arrays default to the shared zero-length array, so Length checks work on a fresh
    /// instance without null tests.
    /// </summary>
    public string[] IPAddresses { get; set; } = Array.Empty<string>();
    
    public string[] DefaultGateways { get; set; } = Array.Empty<string>();
    
    public string[] DnsSuffixes { get; set; } = Array.Empty<string>();
    
    public string[] NetworkPrefixes { get; set; } = Array.Empty<string>();
    
    public string[] AdapterFingerprints { get; set; } = Array.Empty<string>();

    public string PublicEgressHint { get; set; } = string.Empty;

    /// <summary>
    /// Holds JSON as a string, so serializing this class writes it as one escaped string value, not
    /// a nested object.
    /// </summary>
    public string NetworkExposureJson { get; set; } = string.Empty;
    
    public string DomainOrWorkgroup { get; set; } = string.Empty;
    
    public string SystemDiskMediaType { get; set; } = string.Empty;
    
    public string SystemDiskBusType { get; set; } = string.Empty;
    
    public string SystemDiskName { get; set; } = string.Empty;
    
    public string TpmInfo { get; set; } = string.Empty;
    
    public bool SecureBoot { get; set; }
    
    public bool IsVm { get; set; }
    
    public bool IsHypervisorPresent { get; set; }
    
    public string BiosVersion { get; set; } = string.Empty;
    
    public string Hostname { get; set; } = string.Empty;
    
    public string Username { get; set; } = string.Empty;
    
    public string HardwareModel { get; set; } = string.Empty;
    
    public Dictionary<string, object> RawData { get; set; } = new();
    
    public DateTimeOffset Timestamp { get; set; }
}

/// <summary>
/// LastError is the only nullable member; the state and ID default to empty strings and Timestamp
/// to the default DateTimeOffset.
/// </summary>
public class HeartbeatData
{
    public string DeviceId { get; set; } = string.Empty;
    
    public string DeviceState { get; set; } = string.Empty;
    
    public DateTimeOffset Timestamp { get; set; }
    
    public string? LastError { get; set; }
    
    public Dictionary<string, object> RawData { get; set; } = new();
}
