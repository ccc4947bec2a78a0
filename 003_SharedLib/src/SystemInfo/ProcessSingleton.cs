using SharedLib.Helpers;

namespace SharedLib.SystemInfo;

/// <summary>Names the per-role mutex that keeps one process of each role running.</summary>
public static class RoleSingleton
{
    public static string MutexNameFor(ProcessRole role) => $@"Local\BrateTia.Role.{role}";
}

/// <summary>Holds the role's mutex for the life of the process; <see cref="IsOwner"/> is false for a second copy.</summary>
public sealed class ProcessSingleton : IDisposable
{
    private readonly Mutex? _mutex;

    private ProcessSingleton(Mutex? mutex) => _mutex = mutex;

    public bool IsOwner => _mutex is not null;

    public static ProcessSingleton TryAcquire(ProcessRole role)
    {
        var mutex = new Mutex(initiallyOwned: true, RoleSingleton.MutexNameFor(role), out var createdNew);
        if (createdNew)
        {
            return new ProcessSingleton(mutex);
        }

        mutex.Dispose();
        return new ProcessSingleton(null);
    }

    public void Dispose()
    {
        if (_mutex is null)
        {
            return;
        }

        try { _mutex.ReleaseMutex(); } catch (ApplicationException) { }
        _mutex.Dispose();
    }
}

/// <summary>
/// A marker file the engine leaves when it is stopped on purpose, so that agents know the
/// service is gone for good rather than restarting.
/// </summary>
public static class ServiceStopMarker
{
    private static string MarkerPath => Path.Combine(AppDataUtils.GetDataDirectory(), "service-stop-requested");

    public static bool IsStopRequested() => File.Exists(MarkerPath);

    public static void MarkStopRequested() => File.WriteAllText(MarkerPath, DateTimeText.FormatUtc(DateTime.UtcNow));

    public static void Clear() => File.Delete(MarkerPath);
}
