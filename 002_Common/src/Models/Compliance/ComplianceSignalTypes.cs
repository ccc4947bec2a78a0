using Common.Constants;

namespace Common.Models.Compliance;

/// <summary>
/// Compliance signal names that map to a control ID. The values are the
/// signal names the agent emits, as listed in <see cref="SignalTypes"/>.
/// </summary>
public static class ComplianceSignalTypes
{
    public const string AvRealtime = SignalTypes.AvRealtime;
    public const string AvFirewall = SignalTypes.AvFirewall;
    public const string AvTamper = SignalTypes.AvTamper;
    public const string AvCloud = SignalTypes.AvCloud;

    // Monitor-only signal types
    public const string MonitorRdp = SignalTypes.ComplianceRdp;
    public const string MonitorPort = SignalTypes.CompliancePort;
    public const string MonitorSecureBoot = SignalTypes.ComplianceSecureBoot;
    public const string MonitorBitLocker = SignalTypes.ComplianceBitLocker;
    public const string MonitorAutoUpdate = SignalTypes.ComplianceAutoUpdate;
}
