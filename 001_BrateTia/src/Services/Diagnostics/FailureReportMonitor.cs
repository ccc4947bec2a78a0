using Microsoft.Extensions.Logging;
using SharedLib.Database;
using SharedLib.DataTables.Diag;
using SharedLib.Helpers;

namespace BrateTia.Services.Diagnostics;

/// <summary>
/// Reports each crash dump or crash report in the crash directory once, as an instrumentation
/// finding that the daily batch carries to the cloud. A reported file gets a ".reported" marker beside it.
/// </summary>
public sealed class FailureReportMonitor
{
    public const string FindingType = "failure.report";
    private const string ReportedSuffix = ".reported";
    private readonly ILogger _logger;
    private readonly string _crashDirectory;

    public FailureReportMonitor(ILogger logger, string crashDirectory)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _crashDirectory = crashDirectory;
    }

    public static FailureReportMonitor CreateDefault(ILogger logger)
    {
        DatabaseFactory.InitializeApplication(logger);
        return new FailureReportMonitor(logger, AppDataUtils.GetCrashDirectory());
    }

    /// <summary>Returns how many new failures were reported.</summary>
    public int RunSweep()
    {
        if (!Directory.Exists(_crashDirectory))
        {
            _logger.LogInformation("[FailureReport] No crash directory; nothing to report.");
            return 0;
        }

        var reported = 0;
        foreach (var file in Directory.GetFiles(_crashDirectory)
                     .Where(f => f.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                     .Where(f => !File.Exists(f + ReportedSuffix)))
        {
            var info = new FileInfo(file);
            InstrumentationData.AddFinding(FindingType, new
            {
                file = info.Name,
                sizeBytes = info.Length,
                createdUtc = DateTimeText.FormatUtc(info.LastWriteTimeUtc),
            }, _logger);
            File.WriteAllText(file + ReportedSuffix, DateTimeText.FormatUtc(DateTime.UtcNow));
            _logger.LogInformation("[FailureReport] Reported {File} ({Size} bytes).", info.Name, info.Length);
            reported++;
        }

        _logger.LogInformation("[FailureReport] Sweep finished: {Count} new failure(s) reported.", reported);
        return reported;
    }
}
