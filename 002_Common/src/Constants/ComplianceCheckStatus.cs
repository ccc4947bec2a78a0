namespace Common.Constants;

/// <summary>
/// Status vocabulary for compliance checks emitted by the Daytona client.
/// </summary>
public enum ComplianceCheckStatus
{
    /// <summary>Ingested as <c>ok</c>.</summary>
    Found = 0,

    /// <summary>Ingested as <c>fail</c> with <c>absence=native_ok</c>.</summary>
    Absent = 1,

    /// <summary>Ingested as <c>unknown</c> with <c>unknown_reason=access_denied</c>.</summary>
    AccessDenied = 2,

    /// <summary>Ingested as <c>unknown</c>; dimension-specific error key required.</summary>
    Error = 3,

    /// <summary>
    /// The check does not apply to this device (no RDP server role,
    /// no WiFi hardware, etc.) — ingested as <c>ok</c> with
    /// <c>not_applicable=1</c>. The client states the "n/a" verdict;
    /// the server never infers it.
    /// </summary>
    NotApplicable = 4
}
