namespace Common.ClientModel;

/// <summary>
/// Represents whether a client can perform a specific capability and the evidence level supporting that claim.
/// </summary>
/// <param name="Kind">The capability being assessed.</param>
/// <param name="Supported">Whether the capability is supported on this platform/tier combination.</param>
/// <param name="EvidenceLevel">Evidence level, e.g. "claimed", "validated", "proven".</param>
/// <param name="Notes">Optional free-text notes about the capability.</param>
public sealed record ClientCapability(
    ClientCapabilityKind Kind,
    bool Supported,
    string EvidenceLevel,
    string? Notes = null);
