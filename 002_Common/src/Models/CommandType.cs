namespace Common.Models;

public static class CommandType
{
    public const string Configuration = "Configuration";
    public const string DefenderScan = "DefenderScan";
    public const string SoftwareInventory = "SoftwareInventory";
    public const string ComplianceCheck = "ComplianceCheck";
    public const string Custom = "Custom";
    public const string ConfigureSecuritySettings = "ConfigureSecuritySettings";
    public const string TriggerSecurityActions = "TriggerSecurityActions";

    /// <summary>
    /// Authenticated, bounded, read-only device reachability probe. Daemon-safe
    /// and root-free: proves the daemon polled, decrypted, ran and reported a
    /// command for THIS device.
    ///
    /// v1 contract: the client daemon handler returns Probe as Unsupported
    /// from polished v0.40 onward. MAGI's TypeScript catalog test
    /// (`probe-contract.test.ts`) enforces MAGI's BASE_TYPES /
    /// FORWARD_COMPATIBLE_TYPES constants match this value verbatim — if
    /// you re-enable Probe in any side, every consumer must agree.
    /// </summary>
    public const string Probe = "Probe";

    /// <summary>
    /// Push-driven updater "check now" sync command. The
    /// polled DeviceClient.Commands.Update handler then dispatches this to the
    /// running ClientUpdateService through its DI-registered delegate; a pure
    /// updater device (the tray daemon only) answers
    /// Failed/UPDATER_UNAVAILABLE with no download. Device-advertised
    /// capability is the only gating contract.
    /// </summary>
    public const string UpdateClient = "UpdateClient";

    /// <summary>
    /// Immediate client-owned collect + immediate single-record best-effort
    /// telemetry send. Distinct from the monotonic *.resync.signal lanes — this
    /// command cannot debounce or fail open.
    /// </summary>
    public const string Resync = "Resync";

    /// <summary>Operator-triggered argument-free targeted resync work orders.</summary>
    public const string ResyncInventory = "ResyncInventory";
    public const string ResyncCompliance = "ResyncCompliance";
    public const string HardResync = "HardResync";

    /// <summary>
    /// Silent single-device credential rotation. Distinct
    /// from <see cref="UpdateClient"/>; MAGI enqueues only on AUTH_PROOF_INVALID
    /// after a valid Ed25519 signature.
    /// </summary>
    public const string RotateDevice = "RotateDevice";
}
