/*
 * Builds partition and row key strings for current-state table projections by joining fixed labels
 * and caller-supplied segments with '|'. Each id segment passes through SanitizeSegment, which
 * lowercases it, replaces characters that table keys reject, falls back to "unknown" for blank
 * input and caps length with a hash suffix. Hash16 supplies short fixed-length digests.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Common.Constants;

/// <summary>
/// Key conventions for latest-safe, disposable Azure Table projection partitions.
/// Raw immutable facts keep their existing partitions; these names are only for serving current state.
/// </summary>
public static class CurrentProjectionKeys
{
    public const int ProjectionVersion = 1;

    public static string DevicePartition(string deviceId) => $"Device|{SanitizeSegment(deviceId)}";

    public static string DeviceContextRowKey() => "context";

    public static string AppDevicePartition(string deviceId) => $"App|Device|{SanitizeSegment(deviceId)}";

    public static string AppProductPartition(string vendor, string product)
        => $"App|Product|{SanitizeSegment(vendor)}|{SanitizeSegment(product)}";

    /// <summary>
    /// The source row key is hashed rather than sanitized, so it always contributes exactly 16
    /// lowercase hex characters whatever its length or content.
    /// </summary>
    public static string AppProductRowKey(string version, string deviceId, string sourceRowKey)
        => $"{SanitizeSegment(version)}|{SanitizeSegment(deviceId)}|{Hash16(sourceRowKey)}";

    public static string ComplianceDevicePartition(string deviceId) => $"Compliance|Device|{SanitizeSegment(deviceId)}";

    public static string ComplianceFailingControlPartition(string controlId)
        => $"ComplianceFailing|Control|{SanitizeSegment(controlId)}";

    // Severity is clamped to 0-9 and zero-padded so lower values sort first.
    public static string ComplianceFailingRowKey(int severity, string deviceId, string controlId)
        => $"{Math.Clamp(severity, 0, 9):D2}|{SanitizeSegment(deviceId)}|{SanitizeSegment(controlId)}";

    /// <summary>
    /// statePrefix is inserted as given in all the alert keys; only the id segments are sanitized.
    /// </summary>
    public static string AlertAllPartition(string statePrefix) => $"{statePrefix}|All";

    public static string AlertDevicePartition(string statePrefix, string deviceId)
        => $"{statePrefix}|Device|{SanitizeSegment(deviceId)}";

    public static string AlertControlPartition(string statePrefix, string controlId)
        => $"{statePrefix}|Control|{SanitizeSegment(controlId)}";

    public static string AlertDomainPartition(string statePrefix, string domain)
        => $"{statePrefix}|Domain|{SanitizeSegment(domain)}";

    public static string AlertCvePartition(string statePrefix, string cveId)
        => $"{statePrefix}|Cve|{SanitizeSegment(cveId)}";

    /// <summary>
    /// Example: "  Web Host/01 " trims to "Web Host/01" and becomes "web-host_01"; control
    /// characters and / \ # ? become '_', other whitespace becomes '-'.
    /// </summary>
    public static string SanitizeSegment(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "unknown";
        }

        var safe = new StringBuilder(value.Length);
        foreach (var ch in value.Trim())
        {
            if (ch < ' ' || ch == '/' || ch == '\\' || ch == '#' || ch == '?')
            {
                safe.Append('_');
            }
            else if (char.IsWhiteSpace(ch))
            {
                safe.Append('-');
            }
            else
            {
                safe.Append(char.ToLowerInvariant(ch));
            }
        }

        // Trimming runs after replacement, so "|x|" becomes "x", and a value made only of dots or
        // dashes ends up empty and then "unknown".
        var normalized = safe.ToString().Trim('|', '.', '-');
        if (string.IsNullOrWhiteSpace(normalized))
        {
            normalized = "unknown";
        }

        // A 200-character result keeps its first 160 characters plus '|' and a 16-character hash
        // of the full value, 177 characters in all; 180 or fewer pass unchanged.
        return normalized.Length <= 180 ? normalized : $"{normalized[..160]}|{Hash16(normalized)}";
    }

    /// <summary>
    /// Null hashes the same as the empty string; the result is the first 16 of the 64 lowercase hex
    /// characters of the UTF-8 SHA-256 digest.
    /// </summary>
    public static string Hash16(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty)))[..16].ToLowerInvariant();
}
