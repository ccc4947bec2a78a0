namespace Common.Models;

/// <summary>
/// Offline-risk vocabulary for security_signals.tier_risk. Unknown axes count
/// as worst-case (CRITICAL) so a missing axis reads as "can't confirm safe". SQL CASE
/// encodings and the TS mirror must stay in lockstep with these ordinals.
/// </summary>
public enum OfflineComplianceRisk
{
    Ok = 0,
    Low = 1,
    Medium = 2,
    High = 3,
    Critical = 4,
}
