namespace SharedLib.Telemetry;

/// <summary>Issues the token a device presents for an organisation.</summary>
public interface IDeviceTokenProvider
{
    string GenerateDeviceToken(string orgId, string deviceId);
}
