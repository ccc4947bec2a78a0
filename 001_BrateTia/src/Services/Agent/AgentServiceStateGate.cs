using System.ServiceProcess;
using BrateTia.Services;

namespace BrateTia.Services.Agent;

/// <summary>How the engine service is set to start, as the service control manager reports it.</summary>
public enum ServiceStartState
{
    /// <summary>No service manager answered (outside Windows, or no rights to ask).</summary>
    Unknown,
    NotInstalled,
    Disabled,
    Manual,
    Automatic,
}

public enum AgentLifecycleAction
{
    Continue,
    Exit,
}

public static class ServiceControlQuery
{
    public static ServiceStartState QueryStartState(string? serviceName) =>
        OperatingSystem.IsWindows() ? QueryServiceControlManager(serviceName) : ServiceStartState.Unknown;

    // Kept apart so that runtimes without ServiceController.StartType never compile it.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static ServiceStartState QueryServiceControlManager(string? serviceName)
    {
        try
        {
            var name = serviceName ?? ServiceRecoveryConfigurator.DefaultServiceName;
            using var service = ServiceController.GetServices()
                .FirstOrDefault(s => string.Equals(s.ServiceName, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(s.DisplayName, name, StringComparison.OrdinalIgnoreCase));
            return service?.StartType switch
            {
                null => ServiceStartState.NotInstalled,
                ServiceStartMode.Disabled => ServiceStartState.Disabled,
                ServiceStartMode.Manual => ServiceStartState.Manual,
                _ => ServiceStartState.Automatic,
            };
        }
        catch
        {
            return ServiceStartState.Unknown;
        }
    }
}

/// <summary>Whether the background agent keeps running, given what it knows of the engine service.</summary>
public static class AgentServiceStateGate
{
    public static AgentLifecycleAction Decide(bool engineConnected, ServiceStartState startState, bool stopRequested)
    {
        if (engineConnected)
        {
            return AgentLifecycleAction.Continue;
        }

        if (stopRequested || startState is ServiceStartState.NotInstalled or ServiceStartState.Disabled)
        {
            return AgentLifecycleAction.Exit;
        }

        // Unknown, Manual and Automatic: the service may (re)start, so the agent waits for it.
        return AgentLifecycleAction.Continue;
    }
}
