using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SharedLib.Config;
using SharedLib.Database;

namespace BrateTia.Tests.Support;

/// <summary>Points the settings and the application database at a fresh temporary folder.</summary>
public static class TestEnvironment
{
    public static ILogger Logger { get; } = NullLogger.Instance;

    public static string UseFreshDatabase(params (string Key, string Value)[] settings)
    {
        var folder = Path.Combine(Path.GetTempPath(), "BrateTia-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        AppConfig.Load(settings.Select(s => new KeyValuePair<string, string?>(s.Key, s.Value))
            .Append(new KeyValuePair<string, string?>("DataDirectory", folder)));
        DatabaseFactory.ConfigureTestPath(Path.Combine(folder, "BrateTia.db"));
        DatabaseFactory.InitializeApplication(Logger);
        return folder;
    }
}
