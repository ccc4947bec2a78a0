namespace Common.Models;

/// <summary>
/// Computes real-time app status based on device inventory and last_seen timestamps.
/// Instead of relying on cached appStatus, we dynamically determine:
/// - "installed" = app exists in active devices (any version)
/// - "updated" = app exists with a version different from the newest detected
/// - "uninstalled" = app was in inventory but no longer appears on active devices
/// </summary>
public static class AppStatusCalculator
{
    /// <summary>
    /// Computes app status for a single app by checking active devices and versions.
    /// </summary>
    /// <param name="appName">Application name</param>
    /// <param name="appVersion">Current version</param>
    /// <param name="activeAppsMap">Map of appName -> (latestVersion, lastSeenTimestamp) from active devices</param>
    /// <returns>installed | updated | uninstalled</returns>
    public static string ComputeAppStatus(string appName, string? appVersion, 
        Dictionary<string, (string? LatestVersion, DateTimeOffset LastSeenAt)> activeAppsMap)
    {
        if (string.IsNullOrWhiteSpace(appName))
            return "uninstalled";

        // Look up the app in our active devices map
        if (!activeAppsMap.TryGetValue(appName, out var activeInfo))
            return "uninstalled"; // App not found in any active device

        var (latestVersion, lastSeenAt) = activeInfo;
        
        // If versions are missing, assume app is installed (best effort)
        if (string.IsNullOrWhiteSpace(appVersion) || string.IsNullOrWhiteSpace(latestVersion))
            return "installed";

        // App exists in active devices - check if this is latest version
        var isLatest = appVersion.Equals(latestVersion, StringComparison.OrdinalIgnoreCase);
        return isLatest ? "installed" : "updated";
    }

    /// <summary>
    /// Builds a map of appName -> (latestVersion, lastSeenTimestamp) from device inventory.
    /// Used for batch status computation when processing multiple apps.
    /// </summary>
    /// <param name="appsByDevice">Device -> SET of apps on that device, each keyed name|vendor, or name|vendor|version when the version is known</param>
    /// <param name="lastSeenByDevice">Device -> last_seen timestamp</param>
    /// <returns>Map for use with ComputeAppStatus</returns>
    public static Dictionary<string, (string? LatestVersion, DateTimeOffset LastSeenAt)> BuildActiveAppsMap(
        Dictionary<string, HashSet<string>> appsByDevice,
        Dictionary<string, DateTimeOffset> lastSeenByDevice)
    {
        var map = new Dictionary<string, (string? LatestVersion, DateTimeOffset LastSeenAt)>(StringComparer.OrdinalIgnoreCase);

        if (appsByDevice == null || appsByDevice.Count == 0)
            return map;

        // Aggregate apps across all devices - keep the entry from the most recently seen device
        foreach (var (deviceId, appSet) in appsByDevice)
        {
            var deviceLastSeen = lastSeenByDevice.TryGetValue(deviceId, out var ls) ? ls : DateTimeOffset.MinValue;

            foreach (var appKey in appSet)
            {
                var parts = appKey.Split('|', 3);
                var appName = parts[0];
                var appVendor = parts.Length > 1 ? parts[1] : string.Empty;
                var appVersion = parts.Length > 2 ? parts[2] : null;

                if (!map.TryGetValue(appName, out var existing) ||
                    deviceLastSeen > existing.LastSeenAt)
                {
                    map[appName] = (appVersion, deviceLastSeen);
                }
            }
        }

        return map;
    }

    /// <summary>
    /// Helper: For a list of apps being evaluated, compute status for each in one pass.
    /// </summary>
    public static List<(string AppName, string? AppVersion, string ComputedStatus)> 
        ComputeAppStatusBatch(
            List<(string AppName, string? AppVersion)> apps,
            Dictionary<string, (string? LatestVersion, DateTimeOffset LastSeenAt)> activeAppsMap)
    {
        return apps.Select(app => 
            (app.AppName, app.AppVersion, ComputeAppStatus(app.AppName, app.AppVersion, activeAppsMap))
        ).ToList();
    }
}
