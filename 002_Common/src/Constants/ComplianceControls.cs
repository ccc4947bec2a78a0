namespace Common.Constants;

/// <summary>
/// Stable control IDs referenced by the Agent's local evaluation and
/// compliance.config.json. Defined here so the platform server and the
/// signed agent bundle share the same vocabulary. The authoritative
/// definition metadata (standards mapping, check parameters, criteria)
/// lives in compliance.config.json — this class retains only the IDs
/// and a fallback subset used when the config file is unavailable.
/// </summary>
public static class ComplianceControls
{
    // Antivirus
    public const string AvRealtime = "AV-001-RTP";
    public const string AvFirewall = "AV-002-FW";
    public const string AvTamper = "AV-003-TMR";
    public const string AvCloud = "AV-004-CLD";

    // Network
    public const string NetRdp = "NET-001-RDP";
    public const string NetOpenPort = "NET-002-PRT";

    // OS Hardening
    public const string OsSecureBoot = "OS-001-SBT";
    public const string OsBitLocker = "OS-002-BLK";
    public const string OsAutoUpdate = "OS-003-AUP";

    /// <summary>
    /// Returns the control ID associated with a given agent signal type,
    /// or null when the signal isn't tied to a specific control.
    /// </summary>
    public static string? ControlIdForSignalType(string signalType) => signalType switch
    {
        Common.Models.Compliance.ComplianceSignalTypes.AvRealtime => AvRealtime,
        Common.Models.Compliance.ComplianceSignalTypes.AvFirewall => AvFirewall,
        Common.Models.Compliance.ComplianceSignalTypes.AvTamper => AvTamper,
        Common.Models.Compliance.ComplianceSignalTypes.AvCloud => AvCloud,
        // Monitor-only signal types
        Common.Models.Compliance.ComplianceSignalTypes.MonitorRdp => NetRdp,
        Common.Models.Compliance.ComplianceSignalTypes.MonitorPort => NetOpenPort,
        Common.Models.Compliance.ComplianceSignalTypes.MonitorSecureBoot => OsSecureBoot,
        Common.Models.Compliance.ComplianceSignalTypes.MonitorBitLocker => OsBitLocker,
        Common.Models.Compliance.ComplianceSignalTypes.MonitorAutoUpdate => OsAutoUpdate,
        _ => null,
    };

    /// <summary>
    /// Snapshot of the control set as it stood before compliance.config.json
    /// became the authoritative source. Retained only as a last-resort
    /// fallback. For any metadata change, edit compliance.config.json —
    /// adding entries here drifts the set invisibly.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, ControlDefinition> All =
        new Dictionary<string, ControlDefinition>(StringComparer.OrdinalIgnoreCase)
        {
            // Antivirus
            [AvRealtime] = new(AvRealtime, "Real-Time Protection", Domain: "Antivirus",
                Standards: "CIS,NIST,ISO27001", ExpectedValue: "Enabled", Severity: 2),
            [AvFirewall] = new(AvFirewall, "Windows Firewall", Domain: "Antivirus",
                Standards: "CIS,NIST", ExpectedValue: "Enabled", Severity: 2),
            [AvTamper] = new(AvTamper, "Tamper Protection", Domain: "Antivirus",
                Standards: "CIS,NIST", ExpectedValue: "Enabled", Severity: 2),
            [AvCloud] = new(AvCloud, "Cloud-Delivered Protection", Domain: "Antivirus",
                Standards: "CIS,NIST", ExpectedValue: "Enabled", Severity: 1),

            // Network
            [NetRdp] = new(NetRdp, "Remote Desktop Protocol", Domain: "Network",
                Standards: "CIS,NIST,ISO27001,CERT-IN", ExpectedValue: "Disabled", Severity: 3),
            [NetOpenPort] = new(NetOpenPort, "Open Listening Ports", Domain: "Network",
                Standards: "CIS,NIST", ExpectedValue: "None", Severity: 2),

            // OS Hardening
            [OsSecureBoot] = new(OsSecureBoot, "Secure Boot", Domain: "OS Hardening",
                Standards: "CIS,NIST", ExpectedValue: "Enabled", Severity: 2),
            [OsBitLocker] = new(OsBitLocker, "Drive Encryption (BitLocker)", Domain: "OS Hardening",
                Standards: "CIS,NIST,ISO27001", ExpectedValue: "Protected", Severity: 2),
            [OsAutoUpdate] = new(OsAutoUpdate, "Automatic Updates", Domain: "OS Hardening",
                Standards: "CIS,NIST", ExpectedValue: "Enabled", Severity: 1),
        };

    public sealed record ControlDefinition(
        string ControlId,
        string ControlName,
        string Domain,
        string Standards,
        string ExpectedValue,
        int Severity);
}
