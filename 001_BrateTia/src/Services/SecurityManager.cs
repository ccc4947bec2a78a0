using Microsoft.Extensions.Logging;
using SharedLib;
using SharedLib.DataTables.Diag;
using SharedLib.Security;

namespace BrateTia.Services;

/// <summary>The engine's service-pipe policy: what each request touches, and who owns the device.</summary>
public sealed class SecurityManager
{
    private readonly ILogger<SecurityManager> _logger;

    public SecurityManager(ILogger<SecurityManager> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public (IpcCommandCategory Category, string ScopeId) Classify(IpcMessage message) => message.Command switch
    {
        IpcCommand.AssertLicense => (IpcCommandCategory.LicenseWrite, string.Empty),
        _ => (IpcCommandCategory.Read, string.Empty),
    };

    /// <summary>The owner bound at Business activation; empty until one is bound.</summary>
    public string GetOwnerSid()
    {
        try
        {
            return MetaData.GetValue("DeviceOwnerSid").TextValue ?? string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Device owner not readable.");
            return string.Empty;
        }
    }
}
