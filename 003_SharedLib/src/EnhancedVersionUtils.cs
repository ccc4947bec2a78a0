using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace SharedLib;

public static class EnhancedVersionUtils
{
    // Enhanced regex patterns that preserve original string
    private static readonly Regex VersionPattern = new(
        @"^(?<major>\d+)(?:\.(?<minor>\d+))?(?:\.(?<build>\d+))?(?:\.(?<revision>\d+))?(?<pre>[-_\.]?(?:alpha|beta|rc|pre|preview|dev|snapshot|nightly)\.?\d*)?(?<build_suffix>[-_\+].*)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex NumericExtractPattern = new(@"\d+", RegexOptions.Compiled);

    /// <summary>
    /// Safe and forgiving parsing of Version string
    /// </summary>
    public static EnhancedVersion? TryParseEnhancedVersion(string versionString, ILogger? logger = null)
    {
        if (string.IsNullOrWhiteSpace(versionString))
            return null;

        try
        {
            // Remove prefixes and suffixes
            var cleanVersion = CleanVersionString(versionString);

            logger?.LogTrace("Parsing version: '{Original}' -> '{Clean}'", versionString, cleanVersion);

            // Try standard parse first
            if (System.Version.TryParse(cleanVersion, out var standardVersion))
            {
                return new EnhancedVersion(standardVersion, versionString);
            }

            // Use regex for detailed parsing
            var match = VersionPattern.Match(cleanVersion);
            if (match.Success)
            {
                var major = int.Parse(match.Groups["major"].Value);
                var minor = match.Groups["minor"].Success ? int.Parse(match.Groups["minor"].Value) : 0;
                var build = match.Groups["build"].Success ? int.Parse(match.Groups["build"].Value) : 0;
                var revision = match.Groups["revision"].Success ? int.Parse(match.Groups["revision"].Value) : 0;

                var isPreRelease = match.Groups["pre"].Success;
                var preReleaseTag = isPreRelease ? match.Groups["pre"].Value : null;

                var baseVersion = new System.Version(major, minor, build, revision);
                return new EnhancedVersion(baseVersion, versionString, isPreRelease, preReleaseTag);
            }

            // Final fallback: extract numbers
            var numericMatches = NumericExtractPattern.Matches(cleanVersion);
            if (numericMatches.Count > 0)
            {
                var major = int.Parse(numericMatches[0].Value);
                var minor = numericMatches.Count > 1 ? int.Parse(numericMatches[1].Value) : 0;
                var build = numericMatches.Count > 2 ? int.Parse(numericMatches[2].Value) : 0;
                var revision = numericMatches.Count > 3 ? int.Parse(numericMatches[3].Value) : 0;

                var fallbackVersion = new System.Version(major, minor, build, revision);

                // Check for pre-release indicators
                var isPreRelease = cleanVersion.Contains("alpha", StringComparison.OrdinalIgnoreCase) ||
                                 cleanVersion.Contains("beta", StringComparison.OrdinalIgnoreCase) ||
                                 cleanVersion.Contains("rc", StringComparison.OrdinalIgnoreCase) ||
                                 cleanVersion.Contains("pre", StringComparison.OrdinalIgnoreCase);

                return new EnhancedVersion(fallbackVersion, versionString, isPreRelease);
            }

            logger?.LogWarning("Could not parse version: '{Version}'", versionString);
            return null;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Error parsing version: '{Version}'", versionString);
            return null;
        }
    }

    /// <summary>
    /// Cleans version string by removing prefixes and suffixes
    /// </summary>
    private static string CleanVersionString(string version)
    {
        // Remove leading 'v' or 'V'
        version = version.TrimStart('v', 'V');

        // Remove leading/trailing whitespace
        version = version.Trim();

        // Handle common separators
        version = version.Replace('_', '.').Replace(',', '.');

        // Remove build metadata suffixes (but preserve important bits)
        // Look for patterns like: 5.4.8.45473-12557.05.arm64.a3a50c06
        var dashIndex = version.IndexOf('-');
        if (dashIndex > 0 && dashIndex < version.Length - 1)
        {
            var afterDash = version[(dashIndex + 1)..];
            // If it looks like build metadata, remove it
            if (!(afterDash.StartsWith("alpha", StringComparison.OrdinalIgnoreCase) ||
                afterDash.StartsWith("beta", StringComparison.OrdinalIgnoreCase) ||
                afterDash.StartsWith("rc", StringComparison.OrdinalIgnoreCase) ||
                afterDash.StartsWith("pre", StringComparison.OrdinalIgnoreCase) ||
                afterDash.StartsWith("preview", StringComparison.OrdinalIgnoreCase) ||
                afterDash.StartsWith("dev", StringComparison.OrdinalIgnoreCase) ||
                afterDash.StartsWith("snapshot", StringComparison.OrdinalIgnoreCase) ||
                afterDash.StartsWith("nightly", StringComparison.OrdinalIgnoreCase)) &&
                char.IsDigit(afterDash[0]))
            // Build numbers typically like -12557
            {
                // But preserve version-like patterns
                var numPart = new string(afterDash.TakeWhile(char.IsDigit).ToArray());
                if (numPart.Length >= 6) // Long numbers appear more version-like
                    return version;
                version = version[..dashIndex]; // Short numbers are likely build numbers
            }
        }

        return version;
    }

    /// <summary>
    /// Normalizes version string for better equality comparison
    /// </summary>
    public static string NormalizeForEquality(string? versionString)
    {
        if (string.IsNullOrWhiteSpace(versionString))
            return string.Empty;

        // First try to parse an enhanced version to get normalized components
        var enhancedVersion = TryParseEnhancedVersion(versionString);
        if (enhancedVersion != null)
        {
            // Use an enhanced version for more sophisticated normalization
            var base_version = enhancedVersion.BaseVersion;

            // Create normalized version components (trim trailing zeros)
            var components = new[] { 
                base_version.Major, 
                Math.Max(0, base_version.Minor), 
                Math.Max(0, base_version.Build), 
                Math.Max(0, base_version.Revision) 
            };

            // Remove trailing zeros for consistency
            var lastNonZeroIndex = components.Length - 1;
            while (lastNonZeroIndex > 0 && components[lastNonZeroIndex] == 0)
                lastNonZeroIndex--;

            var normalized = string.Join(".", components.Take(lastNonZeroIndex + 1));

            // Add pre-release indicator if present
            if (enhancedVersion.IsPreRelease && !string.IsNullOrWhiteSpace(enhancedVersion.PreReleaseTag))
            {
                var preTag = enhancedVersion.PreReleaseTag.Trim();
                // Only add a separator if the tag doesn't already have one
                if (!preTag.StartsWith("-", StringComparison.Ordinal) && 
                    !preTag.StartsWith(".", StringComparison.Ordinal) && 
                    !preTag.StartsWith("_", StringComparison.Ordinal))
                {
                    normalized += "-";
                }
                normalized += preTag;
            }

            return normalized;
        }

        // Fallback for unparseable versions - use original logic but improved
        var cleaned = CleanVersionString(versionString);
        
        // Split and normalize each component
        var parts = cleaned.Split('.');

        for (var i = 0; i < parts.Length; i++)
        {
            var part = parts[i].Trim();
            if (string.IsNullOrEmpty(part))
                continue;

            // Extract numeric part from each component (including letters)
            var numericMatch = NumericExtractPattern.Match(part);
            if (numericMatch.Success)
            {
                // Parse and re-emit the numeric part so that leading zeros are removed
                // e.g. "02" -> "2"
                string numericPart = numericMatch.Value.TrimStart('0');
                if (numericPart.Length == 0)
                {
                    numericPart = "0";
                }
                
                // Put the normalized numeric part in front, followed by the rest of
                // the component beyond the matched length
                parts[i] = numericPart + part.Substring(numericMatch.Length);
            }
        }

        // Remove trailing zeros for consistency
        var lastNonZero = parts.Length - 1;
        while (lastNonZero > 0 && parts[lastNonZero] == "0")
            lastNonZero--;

        return string.Join(".", parts.Take(lastNonZero + 1));
    }

    /// <summary>
    /// Enhanced version equality check that handles different version string formats
    /// </summary>
    public static bool AreEquivalent(string? left, string? right)
    {
        var leftNormalized = NormalizeForEquality(left);
        var rightNormalized = NormalizeForEquality(right);

        return string.Equals(leftNormalized, rightNormalized, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compares two enhanced versions for ordering
    /// </summary>
    public static int CompareVersions(EnhancedVersion? version1, EnhancedVersion? version2)
    {
        if (version1 == null && version2 == null)
            return 0;
        if (version1 == null)
            return -1;
        if (version2 == null)
            return 1;

        // Compare base versions, with missing build/revision parts read as 0 (1.2 == 1.2.0.0)
        static System.Version Full(System.Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        var baseComparison = Full(version1.BaseVersion).CompareTo(Full(version2.BaseVersion));
        if (baseComparison != 0)
            return baseComparison;

        // If base versions are equal, pre-release versions are less than release versions
        if (version1.IsPreRelease && !version2.IsPreRelease)
            return -1;
        if (!version1.IsPreRelease && version2.IsPreRelease)
            return 1;

        // Both are the same type (pre-release or release), consider equal
        return 0;
    }

    /// <summary>
    /// Enhanced version range checking
    /// </summary>
    public static bool IsVersionInRange(EnhancedVersion? targetVersion, 
        EnhancedVersion? startExcluding, EnhancedVersion? startIncluding,
        EnhancedVersion? endExcluding, EnhancedVersion? endIncluding,
        ILogger? logger = null)
    {
        if (targetVersion == null)
        {
            logger?.LogTrace("Target version is null, considering not in range");
            return false;
        }

        if (startExcluding != null && CompareVersions(targetVersion, startExcluding) <= 0)
        {
            logger?.LogTrace("Version {Target} not > {StartEx}", targetVersion, startExcluding);
            return false;
        }

        if (startIncluding != null && CompareVersions(targetVersion, startIncluding) < 0)
        {
            logger?.LogTrace("Version {Target} not >= {StartIn}", targetVersion, startIncluding);
            return false;
        }

        if (endExcluding != null && CompareVersions(targetVersion, endExcluding) >= 0)
        {
            logger?.LogTrace("Version {Target} not < {EndEx}", targetVersion, endExcluding);
            return false;
        }

        if (endIncluding != null && CompareVersions(targetVersion, endIncluding) > 0)
        {
            logger?.LogTrace("Version {Target} not <= {EndIn}", targetVersion, endIncluding);
            return false;
        }

        logger?.LogTrace("Version {Target} satisfies all constraints", targetVersion);
        return true;
    }
}
