using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace SharedLib.SystemInfo;

/// <summary>A device id that stays the same across restarts and reinstalls of the agent.</summary>
public static class DeviceIdProvider
{
    /// <summary>Hash of the machine's own id (Windows MachineGuid, else /etc/machine-id, else the machine name).</summary>
    public static string GetStableDeviceId(ILogger? logger)
    {
        var source = ReadMachineId(logger) ?? Environment.MachineName;
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(source.Trim().ToLowerInvariant()));
        return "DEV-" + BitConverter.ToString(hash, 0, 8).Replace("-", string.Empty);
    }

    private static string? ReadMachineId(ILogger? logger)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid") as string;
            }

            return File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : null;
        }
        catch (Exception ex)
        {
            logger?.LogDebug(ex, "Machine id not readable; falling back to the machine name.");
            return null;
        }
    }
}
