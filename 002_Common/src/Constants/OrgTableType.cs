namespace Common.Constants;

/// <summary>
/// Azure Table Storage table types for org segregation
/// Each org gets separate tables: ORG_{shortOrgId}_{TableType}
/// RULE D: NEVER share tables across orgs
/// </summary>
public enum OrgTableType
{
    /// <summary>General inventory and org metadata (CentralStore)</summary>
    Inventory = 0,

    /// <summary>Performance metrics (CPU, memory, GPU, battery)</summary>
    Performance = 1,

    /// <summary>Security alerts and threat detections</summary>
    Alerts = 2,

    /// <summary>Pre-calculated cache for fast queries</summary>
    Cache = 3,

    /// <summary>Diagnostic signals and state transitions</summary>
    Signals = 4,

    /// <summary>Current device state snapshots (DevicesStore)</summary>
    Current = 5
}
