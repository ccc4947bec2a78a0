/*
 * Maps a free-text app source, with an optional path, onto one of five install-kind codes, and
 * maps a code onto its display label, ignoring case and surrounding spaces.
 */
namespace Common.Inventory;

/// <summary>
/// Central classification for dominant installer/technology type.
/// </summary>
public static class AppInstallKindClassifier
{
    public const string Msi = "MSI";
    public const string Msix = "MSIX";
    public const string Portable = "Portable";
    public const string System = "System";
    public const string Unknown = "Unknown";

    public const string MsiDisplayLabel = "Installed Apps";
    public const string MsixDisplayLabel = "Store Apps";
    public const string PortableDisplayLabel = "Portable Observations";
    public const string SystemDisplayLabel = "System Apps";
    public const string UnknownDisplayLabel = "Unknown Apps";

    public static string Classify(string? appSource, string? path = null)
    {
        var normalized = (appSource ?? string.Empty).Trim().ToLowerInvariant();
        // Blank or unrecognized sources fall back on the path: Classify(null, "C:\\x.exe") gives
        // Portable, Classify(null) gives Unknown, and Classify(" Registry ") gives MSI.
        return normalized switch
        {
            "registry" => Msi,
            "store" or "appx" or "msix" => Msix,
            "portable" or "process" or "folder" => Portable,
            "system" => System,
            _ => string.IsNullOrWhiteSpace(path) ? Unknown : Portable
        };
    }

    public static string GetDisplayLabel(string? installKind)
    {
        // Input is upper-cased, so the mixed-case Portable and System constants would never match;
        // their upper-case literals are compared instead, while MSI and MSIX already are upper
        // case.
        return (installKind ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            Msi => MsiDisplayLabel,
            Msix => MsixDisplayLabel,
            "PORTABLE" => PortableDisplayLabel,
            "SYSTEM" => SystemDisplayLabel,
            _ => UnknownDisplayLabel
        };
    }
}
