using System.Diagnostics;
using Microsoft.Extensions.Logging;
using SharedLib.Diagnostics;
using SharedLib.Helpers;

namespace BrateTia.Services.Diagnostics;

/// <summary>
/// Sends crash dumps of this executable to the crash directory (WER LocalDumps) and writes a
/// crash report there for any exception that ends the process.
/// </summary>
public static class CrashHandlerInstaller
{
    private static int _installed;

    public static void Install(ILogger logger)
    {
        if (Interlocked.Exchange(ref _installed, 1) == 1)
        {
            return;
        }

        var crashDirectory = AppDataUtils.GetCrashDirectory();
        var imageName = Path.GetFileName(Process.GetCurrentProcess().MainModule?.FileName ?? "bratetia.exe");
        WerCrashDumpPolicy.TryApply(imageName, crashDirectory, logger);

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            try
            {
                var file = Path.Combine(crashDirectory, $"crash-{AppDataUtils.CurrentRole}-{DateTime.UtcNow:yyyyMMddHHmmssfff}.txt");
                File.WriteAllText(file, $"{DateTimeText.FormatUtc(DateTime.UtcNow)} {AppDataUtils.CurrentRole}{Environment.NewLine}{e.ExceptionObject}");
            }
            catch
            {
                // Nothing more can be done while the process is going down.
            }
        };
    }
}
