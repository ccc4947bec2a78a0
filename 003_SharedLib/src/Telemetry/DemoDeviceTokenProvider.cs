using System.Collections.Concurrent;

namespace SharedLib.Telemetry;

/// <summary>
/// Interim device token provider for demo/testing purposes.
/// Generates simple device tokens without PKI complexity.
/// </summary>
public sealed class DemoDeviceTokenProvider : IDeviceTokenProvider
{
    /// <summary>
    /// Generate demo device token in format: demo-token-orgId-deviceId
    /// </summary>
    public string GenerateDeviceToken(string orgId, string deviceId)
    {
        return $"demo-token-{orgId}-{deviceId}";
    }
}
