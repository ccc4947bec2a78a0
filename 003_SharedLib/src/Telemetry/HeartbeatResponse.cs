/*
 * Shape of the heartbeat reply: a status and config hash, an optional config blob with SAS expiry,
 * per-stream SAS strings and ingest mode, and optional license status. Unset fields stay null,
 * except Status, which defaults to "ok".
 */
using System;
using System.Text.Json.Serialization;

namespace SharedLib.Telemetry;

/// <summary>
/// Matches the Cloud Function response from the heartbeat endpoint
/// </summary>
public sealed class HeartbeatResponse
{    
    public string Status { get; set; } = "ok";
    public string? ConfigHash { get; set; }
    public ConfigBlob? Config { get; set; }
    public LicenseStatus? License { get; set; }

    public sealed class ConfigBlob
    {
        public DateTimeOffset? SasExpiryUtc { get; set; }
        /// <summary>
        /// Starts as an empty bundle, so readers can reach Performance or Signals without a null
        /// check on Sas.
        /// </summary>
        public SasBundle Sas { get; set; } = new();
        public string? IngestMode { get; set; }  // "direct" | "proxy"
    }

    public sealed class SasBundle
    {
        public string? Performance { get; set; }
        public string? Signals { get; set; }
    }

    public sealed class LicenseStatus
    {
        public bool IsActive { get; set; }
        public DateTime? ExpiresOn { get; set; }
        public int DaysRemaining { get; set; }
        public string? Type { get; set; }
        public string? OrgId { get; set; }
        public string? DeviceStatus { get; set; }
        public bool RequiresOrgTransition { get; set; }
    }
}
