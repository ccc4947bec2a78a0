using Common.Inventory;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SharedLib.Database;
using SharedLib.DataTables.Diag;

namespace BrateTia.Services.Agent;

/// <summary>
/// Puts the signed-in user's own installed apps (HKCU Uninstall) into ScanData's user scope and
/// closes the ones that are gone. Machine-wide apps belong to the engine's scan.
/// </summary>
public sealed class AgentInventoryReporter
{
    private const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    private readonly ILogger _logger;
    private readonly Func<RegistryKey?> _openUninstallKey;

    public AgentInventoryReporter(ILogger logger, Func<RegistryKey?> openUninstallKey)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _openUninstallKey = openUninstallKey ?? throw new ArgumentNullException(nameof(openUninstallKey));
    }

    public static AgentInventoryReporter CreateDefault(ILogger logger)
    {
        DatabaseFactory.InitializeApplication(logger);
        return new AgentInventoryReporter(logger, () => Registry.CurrentUser.OpenSubKey(UninstallKeyPath));
    }

    public Task<int> ReportOnceAsync(CancellationToken token)
    {
        var sid = CurrentUserSid();
        var scope = InventoryScope.UserScopeFromSid(sid);
        var seen = new List<Tuple<string, string, string>>();
        using (var uninstall = _openUninstallKey())
        {
            foreach (var name in uninstall?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                token.ThrowIfCancellationRequested();
                using var app = uninstall!.OpenSubKey(name);
                var displayName = app?.GetValue("DisplayName") as string;
                if (string.IsNullOrWhiteSpace(displayName))
                {
                    continue;
                }

                var vendor = app!.GetValue("Publisher") as string ?? string.Empty;
                var version = app.GetValue("DisplayVersion") as string ?? string.Empty;
                ScanData.UpsertScopedScanEntry(scope, sid, Environment.UserName, displayName!, vendor, version,
                    ScanMatchType.None, path: app.GetValue("InstallLocation") as string, appSource: "registry", logger: _logger);
                seen.Add(Tuple.Create(displayName!, vendor, version));
            }
        }

        var closed = ScanData.MarkUnseenAppsAsUninstalled(seen, new[] { "registry" }, scope, _logger);
        _logger.LogInformation("Agent inventory: {Count} user apps reported, {Closed} closed, scope {Scope}.", seen.Count, closed, scope);
        return Task.FromResult(seen.Count);
    }

    private static string CurrentUserSid()
    {
        if (OperatingSystem.IsWindows())
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            return identity.User!.Value;
        }

        return "unix:" + Environment.UserName;
    }
}
