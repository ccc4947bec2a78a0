using System;

namespace Common.ClientModel;

/// <summary>
/// Represents whether a client can perform a specific capability and the evidence level supporting that claim.
/// Per-capability snapshot as reported by the client in a heartbeat. Carries
/// the client's own local posture (<paramref name="Available"/> /
/// <paramref name="PermissionGranted"/>), the freshness of the last local
/// check, and the reason it is not fully available.
/// </summary>
/// <param name="Kind">The capability being assessed.</param>
/// <param name="Supported">Whether the capability is supported on this platform/tier combination.</param>
/// <param name="EvidenceLevel">Evidence level, e.g. "claimed", "validated", "proven".</param>
/// <param name="Notes">Optional free-text notes about the capability.</param>
public sealed record ClientCapability(
    ClientCapabilityKind Kind,
    bool Supported,
    bool Available,
    bool PermissionGranted,
    DateTimeOffset? LastCheckedAt,
    long? CheckAgeSeconds,
    string? SkippedReason,
    double CollectionDurationMs,
    double PostureDurationMs,
    string EvidenceLevel,
    string? Notes = null);

/// <summary>Client platform family reported in the heartbeat manifest.</summary>
public enum ClientPlatformKind
{
    Unknown = 0,
    Windows,
    MacOS,
    Android,
    Ios,
    Linux,
}

/// <summary>
/// Every capability the unified completeness evaluator knows how to score.
/// Maps one-to-one to an existing telemetry/health toggle the device reports
/// through today's heartbeat so adopting the evaluator forces no new device
/// telemetry.
/// </summary>
public enum ClientCapabilityKind
{
    Inventory = 1,
    Machine,
    Patches,
    Compliance,
    Antivirus,
    Certificates,
    LocalUsers,
    Performance,
    Commands,
}
