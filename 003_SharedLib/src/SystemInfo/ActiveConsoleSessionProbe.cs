/*
 * Reports whether a Windows console session is attached by asking kernel32 for the active console
 * session id; the no-session sentinel, a failed call, or a non-Windows platform all yield false.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace SharedLib.SystemInfo;

public static class ActiveConsoleSessionProbe
{
    /// <summary>
    /// Value the API returns when no session is attached to the physical console.
    /// </summary>
    private const uint NoActiveSession = 0xFFFFFFFF;

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    public static bool HasActiveConsoleSession()
    {
        if (!OperatingSystem.IsWindows()) return false;
        return TryGetActiveConsoleSessionId(out var sessionId) && sessionId != NoActiveSession;
    }

    [SupportedOSPlatform("windows")]
    private static bool TryGetActiveConsoleSessionId(out uint sessionId)
    {
        try
        {
            sessionId = WTSGetActiveConsoleSessionId();
            return true;
        }
        catch
        {
            sessionId = NoActiveSession;
            return false;
        }
    }
}
