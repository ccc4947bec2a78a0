using Microsoft.Extensions.Configuration;
using SharedLib.Config;

namespace BrateTia.Configuration;

/// <summary>Hands the program's configuration (embedded and local appsettings.json) to SharedLib's AppConfig.</summary>
public static class ClientAppConfig
{
    public static void Initialize(IConfiguration config)
    {
        ArgumentNullException.ThrowIfNull(config);
        AppConfig.Load(config.AsEnumerable());
    }
}
