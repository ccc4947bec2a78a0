using System.Collections.Generic;

namespace SharedLib.Diagnostics;

/// <summary>
/// Pure (WinReg-free) construction of Windows Error Reporting <c>LocalDumps</c> policy
/// values. Kept separate from <see cref="WerCrashDumpPolicy"/> (which directly touches
/// <c>Microsoft.Win32.Registry</c>) so the value table can be verified on any OS
/// without a Windows-only registry assembly.
///
/// Per learn.microsoft.com/windows/win32/wer/collecting-user-mode-dumps: the per-image
/// policy lives under HKLM. <c>DumpFolder</c> MUST be REG_EXPAND_SZ (it may embed e.g. %LOCALAPPDATA%);
/// <c>DumpCount</c>/<c>DumpType</c> are REG_DWORD.
/// </summary>
public static class WerLocalDumpsPolicy
{
    /// <summary>The WER LocalDumps root — the parent key of every per-image subkey.</summary>
    public const string LocalDumpsRootKeyPath =
        @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps";

    /// <summary>Default number of dump files WER retains per image.</summary>
    public const int DefaultDumpCount = 3;

    /// <summary>DumpType value for a full dump capture.</summary>
    public const int DumpTypeFull = 2;

    /// <summary>DumpType value for a small minidump capture.</summary>
    public const int DumpTypeMini = 1;

    /// <summary>The per-image subkey path: <c>...\LocalDumps\&lt;imageName&gt;</c> (e.g. bratetia.exe).</summary>
    public static string BuildImageKeyPath(string imageName)
    {
        string name = string.IsNullOrWhiteSpace(imageName) ? "bratetia.exe" : imageName.Trim();
        return $@"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\{name}";
    }

    /// <summary>
    /// The exact set of named values the WER LocalDumps policy needs for one image, in a
    /// stable order: <c>DumpFolder</c> (REG_EXPAND_SZ / string), <c>DumpCount</c>
    /// (REG_DWORD), <c>DumpType</c> (REG_DWORD). An empty <paramref name="dumpFolder"/>
    /// still yields the entry with an empty string — callers decide whether to skip.
    /// </summary>
    public static IReadOnlyList<WerValue> BuildValues(
        string dumpFolder,
        int dumpCount = DefaultDumpCount,
        int dumpType = DumpTypeFull)
    {
        string folder = string.IsNullOrWhiteSpace(dumpFolder) ? string.Empty : dumpFolder.Trim();
        if (dumpCount < 1) dumpCount = DefaultDumpCount;
        if (dumpType is < 0 or > DumpTypeFull) dumpType = DumpTypeFull;

        return new[]
        {
            new WerValue("DumpFolder", WerValueKind.ExpandString, folder),
            new WerValue("DumpCount", WerValueKind.DWord, dumpCount),
            new WerValue("DumpType", WerValueKind.DWord, dumpType)
        };
    }

    /// <summary>One named registry value of LocalDumps policy — pure data, no WinReg reference.</summary>
    public readonly record struct WerValue(string Name, WerValueKind Kind, object Value);

    /// <summary>The two registry value kinds LocalDumps policy needs.</summary>
    public enum WerValueKind
    {
        /// <summary>REG_EXPAND_SZ — <c>DumpFolder</c> only.</summary>
        ExpandString,

        /// <summary>REG_DWORD — <c>DumpCount</c> and <c>DumpType</c>.</summary>
        DWord
    }
}
