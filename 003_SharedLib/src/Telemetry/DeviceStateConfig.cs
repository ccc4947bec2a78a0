using Microsoft.Data.Sqlite;
using SharedLib.Database;

namespace SharedLib.Telemetry;

/// <summary>
/// Config values that drive behavior (intervals, enablement, etc.).
/// </summary>
internal class DeviceStateConfig      
{
    public string? DeviceId { get; set; }
    public string? OrgId { get; set; }
    public string? LicenseType { get; set; }
    public int HeartbeatIntervalSeconds { get; set; }
    public bool TelemetryEnabled { get; set; }
    public double SasExpiryHours { get; set; }
}
