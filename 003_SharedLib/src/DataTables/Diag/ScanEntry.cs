using Common.Inventory;

namespace SharedLib.DataTables.Diag;

/// <summary>
/// Represents a scanned software entry with vulnerability info.
/// </summary>
public class ScanEntry
{
    public int Id { get; set; }

    public string AppName { get; set; } = "";
    public string AppVendor { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string AppStatus { get; set; } = "installed";
    public DateTime FirstSeen { get; set; }
    public DateTime? InstalledOn { get; set; }
    public DateTime LastSeen { get; set; }

    public ScanMatchType MatchType { get; set; }

    /// <summary>
    /// Human-readable status text intended for UI grid display and tooltips.
    /// </summary>
    public string StatusText => MatchType switch
    {
        ScanMatchType.Absolute => "Exact Match (Click for CVEs)",
        ScanMatchType.Heuristic => "Heuristic Match (Click for CVEs)",
        _ => "No Vulnerabilities Detected"
    };

    /// <summary>
    /// Determines whether the row can navigate to a CVE detail page.
    /// </summary>
    public bool IsNavigable => MatchType is ScanMatchType.Absolute or ScanMatchType.Heuristic;

    /// <summary>
    /// Gets or sets the scope level for recorded badge sync status.
    /// [m] (Machine/Endpoint), [org], [dept].
    /// </summary>
    public string Scope { get; set; } = "m";

    /// <summary>
    /// Gets or sets the UTC timestamp when the detection state was last updated.
    /// Null when the state record predates this field.
    /// </summary>
    public DateTime? StateUpdatedOn { get; set; }

    /// <summary>
    /// Gets or sets the UTC timestamp when the product was first detected.
    /// Used to calculate Days Installed.
    /// </summary>
    public DateTime? FirstDetectedOn { get; set; }

    public string? UninstallCommand { get; set; }
    public bool IsInstalled { get; set; }
    public double? ExploitProbability { get; set; }
    public string? NextVersion { get; set; }
    public DateTime? RemediatedOn { get; set; }

    /// <summary>
    /// Gets or sets the normalized file location where the product was detected.
    /// </summary>
    public string? Path { get; set; }

    /// <summary>
    /// Gets the deterministic path hash when a location is available.
    /// </summary>
    public string? AppPathHash => string.IsNullOrWhiteSpace(Path)
        ? null
        : InventoryIdentityPolicy.BuildPathHash(Path);

    /// <summary>
    /// Gets or sets the normalized detection source/action such as discovery, inventory, READ, CREATE, UPDATE, DELETE, or RESET.
    /// </summary>
    public string? AppSource { get; set; }

    /// <summary>
    /// Gets or sets the principal SID that owns the installation context.
    /// </summary>
    public string? PrincipalSid { get; set; }

    /// <summary>
    /// Gets or sets the friendly principal name for the installation context.
    /// </summary>
    public string? PrincipalName { get; set; }

    /// <summary>
    /// Gets or sets the UTC timestamp when a CHANGELOG entry for this inventory row
    /// was successfully transmitted to the server.
    /// Null when delivery has not been confirmed.
    /// </summary>
    public DateTime? ChangelogTransmittedOn { get; set; }

    /// <summary>
    /// Gets the effective install-state timestamp.
    /// Falls back to FirstSeen when InstalledOn is null so state sync always has a valid value.
    /// </summary>
    public DateTime InstallIdentityOn => InstalledOn ?? FirstSeen;
}
