namespace SharedLib;

/// <summary>
/// Commands carried by <see cref="IpcMessage"/>. Messages are serialised with the numeric value,
/// so every process must agree on these numbers: append new commands, never renumber.
/// </summary>
public enum IpcCommand
{
    None = 0,

    // UI bridge pipe (IpcManager)
    Shutdown = 1,
    GetDatabaseInfo = 2,
    GetHeartbeatInterval = 3,
    GetBaselineMode = 4,
    GetModeTransitionStatus = 5,
    HealthStatus = 6,
    UeipStatus = 7,
    AsrRuleList = 8,
    QuarantineList = 9,
    ProcessInventory = 10,

    // Service control pipe (ServiceIpcServer)
    GetClientDeviceContext = 20,
    GetMachineLicenseInfo = 21,
    AssertLicense = 22,
}
