using SharedLib.Config;

namespace SharedLib.Helpers;

/// <summary>
/// Role-aware application paths. The base folder is the <c>DataDirectory</c> setting, or
/// the machine-wide application data folder when it is not set.
/// </summary>
public static class AppDataUtils
{
    private const string ProductFolder = "BrateTia";

    public static ProcessRole CurrentRole { get; private set; } = ProcessRole.Engine;

    public static void SetRole(ProcessRole role) => CurrentRole = role;

    /// <summary>Base folder for the application database and everything below it.</summary>
    public static string GetDataDirectory()
    {
        AppConfig.EnsureLoaded();
        var configured = AppConfig.DataDirectory;
        return EnsureExists(string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductFolder)
            : configured!);
    }

    /// <summary>Log folder of the current role.</summary>
    public static string GetLogDirectory() => EnsureExists(Path.Combine(GetDataDirectory(), "Logs", CurrentRole.ToString()));

    /// <summary>Folder where crash dumps of every role are written.</summary>
    public static string GetCrashDirectory() => EnsureExists(Path.Combine(GetDataDirectory(), "CrashDumps"));

    /// <summary>Per-user folder of the current role (the UI roles run in the user's session).</summary>
    public static string GetUserDataDirectory() => EnsureExists(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductFolder, CurrentRole.ToString()));

    private static string EnsureExists(string path)
    {
        Directory.CreateDirectory(path);
        return path;
    }
}
