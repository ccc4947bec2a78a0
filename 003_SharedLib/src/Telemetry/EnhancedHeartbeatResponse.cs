using System;
using System.Text.Json.Serialization;

namespace SharedLib.Telemetry;

/// <summary>
/// New consolidated heartbeat response structure for controlled collection
/// </summary>
public sealed class EnhancedHeartbeatResponse
{
    /// <summary>Whether the heartbeat was successful</summary>
    public bool Success { get; set; }
    
    /// <summary>Heartbeat response data</summary>
    public HeartbeatData? Data { get; set; }
    
    /// <summary>Error message if heartbeat failed</summary>
    public string? Error { get; set; }
    
    /// <summary>Human-readable message about device state</summary>
    public string? Message { get; set; }
    
    public sealed class HeartbeatData
    {
        /// <summary>Device identifier</summary>
        public string? DeviceId { get; set; }
        
        /// <summary>Current device state</summary>
        public string? State { get; set; }
        
        /// <summary>Time of last heartbeat</summary>
        public DateTimeOffset? LastHeartbeat { get; set; }
        
        /// <summary>Device configuration settings</summary>
        public DeviceConfiguration? Configuration { get; set; }
    }
    
    public sealed class DeviceConfiguration
    {
        /// <summary>Heartbeat interval in seconds</summary>
        public int HeartbeatIntervalSeconds { get; set; } = 300;
        
        /// <summary>Whether telemetry data collection is enabled</summary>
        public bool TelemetryEnabled { get; set; } = true;
        
        /// <summary>SAS token expiry time in hours</summary>
        public double SasExpiryHours { get; set; } = 1.0;
        
        /// <summary>Human-readable status message</summary>
        public string? Message { get; set; }
        
        /// <summary>Action required from client (Request, etc.)</summary>
        public string? ActionRequired { get; set; }
    }
}
