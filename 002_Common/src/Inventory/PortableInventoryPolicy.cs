/*
 * Decides whether an app counts as portable, from an explicit install kind or else from the shared
 * source classification. On that basis it decides whether the app is authoritative inventory and
 * whether it is still shown.
 */
using System.Globalization;

namespace Common.Inventory;

/// <summary>
/// Shared classification for portable software observations. Portable applications are not
/// installer-owned authoritative inventory, but that must never suppress observation evidence.
/// </summary>
public static class PortableInventoryPolicy
{
    public static readonly TimeSpan ObservationWindow = TimeSpan.FromDays(7);

    public static bool IsPortable(string? appSource, string? installKind, string? path = null)
    {
        if (string.Equals(installKind, AppInstallKindClassifier.Portable, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return string.Equals(
            AppInstallKindClassifier.Classify(appSource, path),
            AppInstallKindClassifier.Portable,
            StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsVisible(string? appSource, string? installKind, DateTimeOffset? lastSeen, DateTimeOffset nowUtc, string? path = null)
    {
        if (!IsPortable(appSource, installKind, path))
        {
            return true;
        }

        // Portable rows stay visible for at most seven days after lastSeen, inclusive; a missing
        // lastSeen hides them, and a lastSeen after nowUtc gives a negative gap, so they stay
        // visible.
        return lastSeen.HasValue
            && nowUtc.ToUniversalTime() - lastSeen.Value.ToUniversalTime() <= ObservationWindow;
    }

    public static bool IsAuthoritativeInstall(string? appSource, string? installKind, string? path = null)
    {
        return !IsPortable(appSource, installKind, path);
    }

    public static string ToUtcDayBucket(DateTime lastSeenUtc)
    {
        // ToUniversalTime treats a DateTime of Unspecified kind as local time before the yyyyMMdd
        // bucket is formatted.
        return lastSeenUtc.ToUniversalTime().ToString("yyyyMMdd", CultureInfo.InvariantCulture);
    }
}
