using System.Security.Principal;
using Microsoft.Extensions.Logging;

namespace SharedLib.Security;

/// <summary>
/// Binds a Business-licensed device to the Windows user who enrolled it. The first binding wins;
/// the owner SID is what the service pipe treats as the device owner.
/// </summary>
public static class DeviceOwnerBinder
{
    public readonly record struct BindingResult(string? OwnerSid, bool Changed, bool AlreadyBound);

    public static bool ShouldBindMachineOwner(string? licenseType) =>
        string.Equals(licenseType?.Trim(), "BUSINESS", StringComparison.OrdinalIgnoreCase);

    /// <summary>The SID of the user running this enrollment; none when it runs as SYSTEM.</summary>
    public static string? ResolveCurrentCandidate(ILogger? logger)
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return identity.IsSystem ? null : identity.User?.Value;
        }
        catch (Exception ex)
        {
            logger?.LogDebug(ex, "Current user SID not resolvable.");
            return null;
        }
    }

    public static string? SelectCandidate(string? preferredSid, string? fallbackSid) =>
        !string.IsNullOrWhiteSpace(preferredSid) ? preferredSid!.Trim()
        : string.IsNullOrWhiteSpace(fallbackSid) ? null : fallbackSid!.Trim();

    public static BindingResult ResolveBinding(string? storedOwnerSid, string? candidateSid)
    {
        if (!string.IsNullOrWhiteSpace(storedOwnerSid))
        {
            return new BindingResult(storedOwnerSid, Changed: false, AlreadyBound: true);
        }

        return string.IsNullOrWhiteSpace(candidateSid)
            ? new BindingResult(null, Changed: false, AlreadyBound: false)
            : new BindingResult(candidateSid, Changed: true, AlreadyBound: false);
    }
}
