namespace Common.Inventory;

/// <summary>
/// Single source of truth for “currently active” inventory rows.
/// IsInstalled == false is inactive; IsInstalled unknown defers to AppStatus closed terms.
/// </summary>
public static class InventoryActivePredicate
{
    public static readonly string[] ClosedAppStatuses =
    {
        "uninstalled",
        "updated",
        "cloud-reconciled-uninstall",
        "hardresync-pending",
        "hardresync-uninstalled",
        "profile-removed",
        "inactive-by-age"
    };

    public static bool IsActive(bool? isInstalled, string? appStatus)
    {
        if (isInstalled == false)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(appStatus))
        {
            return true;
        }

        var normalized = appStatus.Trim();
        for (int i = 0; i < ClosedAppStatuses.Length; i++)
        {
            if (string.Equals(normalized, ClosedAppStatuses[i], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }
}
