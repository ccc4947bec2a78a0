namespace SharedLib.DataTables.Diag;

/// <summary>How a scanned app matched known vulnerabilities; stored as an integer in ScanTable.MatchType.</summary>
public enum ScanMatchType
{
    None = 0,
    Absolute = 1,
    Heuristic = 2,
}
