using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace SharedLib.Diagnostics;

/// <summary>Writes the Windows Error Reporting LocalDumps values of <see cref="WerLocalDumpsPolicy"/> to HKLM.</summary>
public static class WerCrashDumpPolicy
{
    public static bool TryApply(string imageName, string dumpFolder, ILogger logger)
    {
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(WerLocalDumpsPolicy.BuildImageKeyPath(imageName));
            foreach (var value in WerLocalDumpsPolicy.BuildValues(dumpFolder))
            {
                key!.SetValue(value.Name, value.Value, value.Kind == WerLocalDumpsPolicy.WerValueKind.ExpandString
                    ? RegistryValueKind.ExpandString
                    : RegistryValueKind.DWord);
            }

            logger.LogInformation("Crash dumps of {Image} go to {Folder}.", imageName, dumpFolder);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Crash dump policy for {Image} not written.", imageName);
            return false;
        }
    }
}
