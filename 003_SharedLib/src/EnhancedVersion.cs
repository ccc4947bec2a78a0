namespace SharedLib;

public class EnhancedVersion
{
    public System.Version BaseVersion { get; }
    public string OriginalString { get; }
    public bool IsPreRelease { get; }
    public string? PreReleaseTag { get; }

    public EnhancedVersion(System.Version baseVersion, string originalString,
        bool isPreRelease = false, string? preReleaseTag = null)
    {
        BaseVersion = baseVersion ?? throw new ArgumentNullException(nameof(baseVersion));
        OriginalString = originalString ?? throw new ArgumentNullException(nameof(originalString));
        IsPreRelease = isPreRelease;
        PreReleaseTag = preReleaseTag;
    }

    public override string ToString()
    {
        return OriginalString;
    }

    public string ToDetailedString()
    {
        var result = $"{BaseVersion}";
        if (IsPreRelease)
            result += $" (pre-release{(PreReleaseTag != null ? $": {PreReleaseTag}" : "")})";
        return result;
    }
}
