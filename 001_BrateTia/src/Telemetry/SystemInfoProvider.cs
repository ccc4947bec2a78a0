namespace BrateTia.Telemetry;

/// <summary>The engine's source of machine information, registered with the host's services.</summary>
public sealed class SystemInfoProvider
{
}
