namespace Common.Constants;

/// <summary>
/// Signal type constants for telemetry categorization.
/// Signals represent notable system events and state changes.
/// </summary>
public static class SignalTypes
{
    #region Signal & Resync

    public const string SignalMarker = "signal.marker";
    public const string InventorySnapshot = "inventory.snapshot";

    #endregion

    #region App Install/Update/Uninstall

    public const string AppInstall = "app.install";
    public const string AppUpdate = "app.update";
    public const string AppUninstall = "app.uninstall";

    #endregion

    #region Machine Updates

    public const string MachineUpdate = "machine.update";

    #endregion

    #region Scan Events

    public const string ScanQuickStart = "scan.quick.start";
    public const string ScanQuickEnd = "scan.quick.end";
    public const string ScanFullStart = "scan.full.start";
    public const string ScanFullEnd = "scan.full.end";

    #endregion

    #region Security Events

    public const string SigUpdate = "sig.update";
    public const string ThreatDetection = "threat.detection";
    public const string AvRealtime = "av.realtime";
    public const string AvFirewall = "av.firewall";
    public const string AvTamper = "av.tamper";
    public const string AvCloud = "av.cloud";
    public const string AvPolicySettings = "av.policy.settings";
    public const string ComplianceRdp = "compliance.rdp";
    public const string CompliancePort = "compliance.port";
    public const string ComplianceSecureBoot = "compliance.secureboot";
    public const string ComplianceBitLocker = "compliance.bitlocker";
    public const string ComplianceAutoUpdate = "compliance.autoupdate";

    // Point-in-time observation signals.
    public const string MachineNetwork = "machine.network";
    public const string MachinePatches = "machine.patches";
    public const string MachineCerts = "machine.certs";
    public const string MachineUsers = "machine.users";
    public const string ConfigUpdate = "config.update";
    public const string ComplianceUnstable = "compliance.unstable";
    public const string InstrumentationDaily = "instrumentation.daily";
    public const string TelemetryBufferOverflow = "telemetry.buffer_overflow";
    // Surface for the durability "hot set spilled to cold
    // storage; Explore holds bounded retention" state.
    public const string TelemetryDegraded = "telemetry.degraded";

    // Tier-drift/offline-risk + inventory hard-ceiling.
    public const string MachineDrift = "compliance.machine_drift";
    public const string InventorySizeWarning = "inventory.size_warning";

    // Emitted on the tier-2 removal edge so the posture stream records the
    // hard-evidence trigger, not just its downstream consequence.
    public const string ProfileRemoved = "inventory.profile_removed";

    #endregion
}
