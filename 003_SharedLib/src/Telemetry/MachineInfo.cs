/*
 * Flat record of one machine's identity, OS, hardware, storage, network, user and security
 * details. Every string property defaults to an empty string and every array property to an empty
 * array, so an untouched instance has no null members. ProxyType is the only property with a
 * non-empty default, "None". The boolean and numeric properties default to false and zero. Unit
 * suffixes in the names give the scale: MB for memory, GB for the system drive and Mbps for link
 * speed. Several properties hold JSON text rather than structured objects, and these also default
 * to an empty string rather than to an empty JSON document.
 */
namespace SharedLib.Telemetry;

/// <summary>
/// DTO mirrors the MachineInfo table exactly.
/// </summary>
public class MachineInfo
{
    /* identity */
    public string Context1 { get; set; } = string.Empty; // OrgID
    public string Context2 { get; set; } = string.Empty; // DeviceId
    public string Context3 { get; set; } = string.Empty; // SessionId
    public string ClientVersion { get; set; } = string.Empty;

    /* machine meta */
    public string OSVersion { get; set; } = string.Empty;
    public string OSEdition { get; set; } = string.Empty;
    public string CPUArch { get; set; } = string.Empty;
    public string FeaturePackVersion { get; set; } = string.Empty;
    public string DomainOrWorkgroup { get; set; } = string.Empty;
    public string BIOSVersion { get; set; } = string.Empty;
    public bool SecureBoot { get; set; }

    /* hardware */
    public int CPUCores { get; set; }
    public double CPUGHz { get; set; }
    public string CPUName { get; set; } = string.Empty;
    public long TotalRAMMB { get; set; }
    public string GPUName { get; set; } = string.Empty;
    public int GpuRamMB { get; set; }
    public string DiskDrives { get; set; } = string.Empty;
    public long SystemDriveSizeGB { get; set; }
    public bool IsVM { get; set; }
    public bool IsHypervisorPresent { get; set; }

    /* storage */
    public string SystemDiskMediaType { get; set; } = string.Empty;
    public string SystemDiskBusType { get; set; } = string.Empty;
    public string TPMInfo { get; set; } = string.Empty;

    /* network */
    public string ConnectionType { get; set; } = string.Empty;
    public bool IsMeteredConnection { get; set; }
    public long NetworkSpeedMbps { get; set; }
    public string ProxyType { get; set; } = "None";
    /// <summary>
    /// Arrays replace list-valued details such as addresses, gateways and DNS suffixes, so each
    /// entry stays a separate string.
    /// </summary>
    public string[] IPAddresses { get; set; } = Array.Empty<string>();
    public string[] DefaultGateways { get; set; } = Array.Empty<string>();
    public string[] DnsSuffixes { get; set; } = Array.Empty<string>();
    
    // Fields for controlled ingestion
    public string[] NetworkPrefixes { get; set; } = Array.Empty<string>();
    public string[] AdapterFingerprints { get; set; } = Array.Empty<string>();
    public string PublicEgressHint { get; set; } = string.Empty;
    /// <summary>
    /// Holds serialized JSON as text, in the same way as the other Json-suffixed properties.
    /// </summary>
    public string NetworkExposureJson { get; set; } = string.Empty;

    /* metadata */
    public string Hostname { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;

    /* security */
    public string[] SecurityKBs { get; set; } = Array.Empty<string>();
    public string RootCACertsJson { get; set; } = string.Empty;
    public string RootCACertFingerprint { get; set; } = string.Empty;
    public string IntermediateCertFingerprint { get; set; } = string.Empty;
    public string LocalUsersJson { get; set; } = string.Empty;
}
