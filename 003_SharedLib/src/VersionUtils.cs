/*
 * TryParseVersion tries the whole trimmed text, then its first two dot-separated parts, then its
 * first part as major.0, and returns null otherwise.
 */
namespace SharedLib;

public static class VersionUtils
{
    public static Version? TryParseVersion(string v)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        v = v.Trim();

        if (Version.TryParse(v, out var parsed)) return parsed;

        var parts = v.Split('.');
        if (parts.Length >= 2 && Version.TryParse($"{parts[0].Trim()}.{parts[1].Trim()}", out parsed))
            return parsed;

        if (parts.Length >= 1 && Version.TryParse($"{parts[0].Trim()}.0", out parsed))
            return parsed;

        return null;
    }
}
