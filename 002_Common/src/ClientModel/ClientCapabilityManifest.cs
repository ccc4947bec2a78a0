using System.Collections.Generic;

namespace Common.ClientModel
{
    /// <summary>
    /// Authoritative, server-evaluated description of what the running client is
    /// able to report or execute. The client populates this each heartbeat; MAGI
    /// evaluates it with <c>ClientCapabilityEvaluationService</c> and exposes the
    /// resulting effective status through <c>UnifiedCapabilityPolicy</c>. Today
    /// the legacy user-level model (<c>OrgRole</c>) still drives VISIBILITY;
    /// the server status drives EXECUTION READINESS (see
    /// CLIENT_CAPABILITY_UI_POLICY_IMPLEMENTATION.md).
    /// </summary>
    public sealed record ClientCapabilityManifest(
        int SchemaVersion,
        ClientPlatformKind Platform,
        string ClientVersion,
        IReadOnlyList<ClientCapability> Capabilities);
}
