using System;
using System.Collections.Generic;

namespace Common.Models;

/// <summary>
/// License metrics with capacity tracking.
/// Includes both seat and credit consumption.
/// </summary>
public class LicenseMetrics
{
    /// <summary>Unique license identifier</summary>
    public string LicenseId { get; set; } = string.Empty;

    /// <summary>Organization ID</summary>
    public string OrgId { get; set; } = string.Empty;

    /// <summary>License type (Free, Pro, Enterprise)</summary>
    public string LicenseType { get; set; } = string.Empty;

    /// <summary>Total seats allocated</summary>
    public int TotalSeats { get; set; }

    /// <summary>Seats currently consumed by active devices</summary>
    public int SeatsUsed { get; set; }

    /// <summary>Available seats for new devices</summary>
    public int SeatsAvailable { get; set; }

    /// <summary>Total credit allocation</summary>
    public int TotalCredits { get; set; }

    /// <summary>Remaining credits available</summary>
    public int RemainingCredits { get; set; }

    /// <summary>Credits consumed</summary>
    public int CreditsConsumed { get; set; }

    /// <summary>Average daily credit consumption rate (credits/day)</summary>
    public double AverageDailyConsumption { get; set; }

    /// <summary>Estimated days until credits deplete (based on current burn rate)</summary>
    public int? EstimatedDaysRemaining { get; set; }

    /// <summary>License status (Active, Grace, Suspended, Expired, Revoked)</summary>
    public string Status { get; set; } = string.Empty;

    /// <summary>License expiry date</summary>
    public DateTimeOffset? ExpiryDate { get; set; }

    /// <summary>Whether license has auto-renewal enabled</summary>
    public bool AutoRenew { get; set; }

    /// <summary>Warnings or alerts about license state</summary>
    public List<string> Warnings { get; set; } = new();

    /// <summary>Timestamp of metric calculation</summary>
    public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>
/// Per-device credit and seat metrics for personal accounts.
/// Personal users get a 5-device max by default.
/// </summary>
public class PersonalLicenseMetrics
{
    /// <summary>Number of devices currently registered</summary>
    public int DevicesUsed { get; set; }

    /// <summary>Maximum devices allowed (5 by default)</summary>
    public int MaxDevices { get; set; } = 5;

    /// <summary>Devices available to link</summary>
    public int DevicesAvailable { get; set; }

    /// <summary>User's registered email</summary>
    public string Email { get; set; } = string.Empty;

    /// <summary>Organization ID for personal account</summary>
    public string OrgId { get; set; } = string.Empty;

    /// <summary>Free credits remaining</summary>
    public int FreeCreditsRemaining { get; set; }

    /// <summary>Days remaining on free trial</summary>
    public int? FreeDaysRemaining { get; set; }

    /// <summary>Warnings about the account's device and credit limits</summary>
    public List<string> Warnings { get; set; } = new();
}

/// <summary>
/// Device lifecycle metrics for dashboards.
/// Tracks heartbeat health, telemetry freshness, and consecutive failure counts.
/// </summary>
public class DeviceActivityMetrics
{
    /// <summary>Device unique identifier</summary>
    public string DeviceId { get; set; } = string.Empty;

    /// <summary>Human-friendly device name</summary>
    public string DeviceName { get; set; } = string.Empty;

    /// <summary>Organization ID</summary>
    public string OrgId { get; set; } = string.Empty;

    /// <summary>Last heartbeat timestamp</summary>
    public DateTimeOffset? LastHeartbeat { get; set; }

    /// <summary>Minutes since last heartbeat</summary>
    public int? MinutesSinceLastHeartbeat { get; set; }

    /// <summary>Whether device is offline</summary>
    public bool IsOffline { get; set; }

    /// <summary>Last telemetry collection timestamp</summary>
    public DateTimeOffset? LastTelemetry { get; set; }

    /// <summary>Consecutive failed telemetry submissions</summary>
    public int ConsecutiveTelemetryFailures { get; set; }

    /// <summary>Device heartbeat interval (minutes)</summary>
    public int HeartbeatIntervalMinutes { get; set; }

    /// <summary>Device state (Active, Suspended, etc.)</summary>
    public string State { get; set; } = string.Empty;

    /// <summary>Device health status (Healthy, Warning, Critical)</summary>
    public string Health { get; set; } = string.Empty;

    /// <summary>Warnings about device health</summary>
    public List<string> Warnings { get; set; } = new();
}
