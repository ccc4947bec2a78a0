using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace BrateTia.Services;

/// <summary>Asks the service control manager to restart the engine service after it fails.</summary>
public static class ServiceRecoveryConfigurator
{
    public const string DefaultServiceName = "BrateTia Service";

    public static bool TryConfigure(ILogger logger, string? serviceName)
    {
        if (!OperatingSystem.IsWindows())
        {
            logger.LogInformation("Service recovery not configured: no service control manager on this platform.");
            return false;
        }

        try
        {
            using var sc = Process.Start(new ProcessStartInfo
            {
                FileName = "sc.exe",
                Arguments = $"failure \"{serviceName ?? DefaultServiceName}\" reset= 86400 actions= restart/60000/restart/60000/restart/300000",
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            sc!.WaitForExit(10000);
            return sc.ExitCode == 0;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Service recovery configuration failed.");
            return false;
        }
    }
}
