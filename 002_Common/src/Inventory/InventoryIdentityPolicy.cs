using System.Security.Cryptography;
using System.Text;
using System.Linq;

namespace Common.Inventory;

/// <summary>
/// Canonical inventory identities.
///
/// Inv rows live under <c>inv|{scope}|{kind}|{identityHash}|{version}|{installOn}</c> so a
/// tenant+device address always names one user/machine/kind identity with its full
/// version/time history, and overlapping reads can dedupe by identity without losing history.
/// CHG rows keep the stable <c>chg|{utc}|{scope}|...|{install}</c> contract.
/// Observation rows use <c>obs|{kind}|{identityHash}</c>.
/// </summary>
public static class InventoryIdentityPolicy
{
    public const string InventoryPrefix = "inv";
    public const string ChangelogPrefix = "chg";
    public const string ObservationPrefix = "obs";

    /// <summary>Inventory row key segment: classic Win32 installer / unmanaged software.</summary>
    public const string Win32Kind = "i";

    /// <summary>Inventory row key segment: MSIX / AppX / Store package.</summary>
    public const string MsixKind = "x";

    /// <summary>Inventory row key segment: portable / observation-only software.</summary>
    public const string PortableKind = "p";

    /// <summary>Active projection partition prefix.</summary>
    public const string ActiveProjectionPartitionPrefix = "InventoryActive";

    /// <summary>Single sentinel row inside the per-device projection.</summary>
    public const string ActiveProjectionMetaRowKey = "_meta";

    /// <summary>Table property entity type marker on the meta row.</summary>
    public const string ActiveProjectionMetaEntityType = "INVENTORY_ACTIVE_META";

    /// <summary>ProjectionRepairStatus wire values — never change without a compatibility migration.</summary>
    public const string ActiveProjectionRepairStatusCurrent = "Current";
    public const string ActiveProjectionRepairStatusResyncQueued = "ResyncQueued";

    /// <summary>
    /// Maximum length for <c>Path</c> string table properties. Azure Table Storage rejects a single
    /// string property longer than 32 768 bytes; paths normally approach <c>MAX_PATH</c>, but a
    /// corrupt or malicious value must not poison a whole batch.
    /// </summary>
    public const int PathPropertyMaxLength = 16384;

    private const int SegmentMaxLength = 96;

    /// <summary>
    /// Builds a fingerprint inventory RowKey from the identity and the (appVersion, installOn)
    /// pair. A blank version becomes the segment <c>unknown</c>. <paramref name="scope"/>
    /// defaults to <see cref="InventoryScope.MachineScope"/>.
    /// </summary>
    public static string BuildInventoryRowKey(
        string appName,
        string? appVendor,
        string? appVersion,
        DateTime installIdentityOn,
        string? appSource = null,
        string? installKind = null,
        string? path = null,
        string? scope = null)
    {
        var kind = GetRowKind(appSource, installKind, path);
        var identityHash = BuildIdentityHash(kind, appName, appVendor, path);
        return BuildInventoryRowKey(kind, identityHash, appVersion, installIdentityOn, scope);
    }

    public static string BuildInventoryRowKey(
        string kind,
        string identityHash,
        string? appVersion,
        DateTime installIdentityOn,
        string? scope = null)
    {
        var safeScope = InventoryScope.NormalizeOrMachine(scope);
        var normalizedKind = NormalizeKind(kind);
        return $"{InventoryPrefix}|{safeScope}|{normalizedKind}|{identityHash}|{BuildVersionKey(appVersion)}|{installIdentityOn.ToUniversalTime():yyyyMMddHHmmss}";
    }

    public static string BuildChangelogRowKey(DateTime eventTime, string inventoryRowKey)
    {
        var tail = GetInventoryTail(inventoryRowKey);
        return $"{ChangelogPrefix}|{eventTime.ToUniversalTime():yyyyMMddHHmmss}|{tail}";
    }

    public static string BuildChangelogRowKey(
        DateTime eventTime,
        string appName,
        string appVendor,
        string? appVersion,
        DateTime installIdentityOn,
        string? appSource = null,
        string? installKind = null,
        string? path = null,
        string? scope = null)
    {
        return BuildChangelogRowKey(
            eventTime,
            BuildInventoryRowKey(appName, appVendor, appVersion, installIdentityOn, appSource, installKind, path, scope));
    }

    public static string BuildObservationRowKey(
        string appName,
        string appVendor,
        string? appSource = null,
        string? installKind = null,
        string? path = null)
    {
        var kind = GetRowKind(appSource, installKind, path);
        var identityHash = BuildIdentityHash(kind, appName, appVendor, path);
        return BuildObservationRowKey(kind, identityHash);
    }

    public static string BuildObservationRowKey(string kind, string identityHash)
    {
        var normalizedKind = NormalizeKind(kind);
        return $"{ObservationPrefix}|{normalizedKind}|{identityHash}";
    }

    public static string GetInventoryTail(string inventoryRowKey)
    {
        if (string.IsNullOrWhiteSpace(inventoryRowKey))
        {
            return string.Empty;
        }

        var trimmed = inventoryRowKey.Trim();
        const string prefix = InventoryPrefix + "|";
        return trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? trimmed[prefix.Length..]
            : trimmed;
    }

    public static string GetRowKind(string? appSource, string? installKind = null, string? path = null)
    {
        if (PortableInventoryPolicy.IsPortable(appSource, installKind, path))
        {
            return PortableKind;
        }

        var resolved = string.IsNullOrWhiteSpace(installKind)
            ? AppInstallKindClassifier.Classify(appSource, path)
            : installKind.Trim();

        return string.Equals(resolved, AppInstallKindClassifier.Msix, StringComparison.OrdinalIgnoreCase)
            ? MsixKind
            : Win32Kind;
    }

    public static bool IsFingerprintInventoryRowKey(string? rowKey)
    {
        if (string.IsNullOrWhiteSpace(rowKey))
        {
            return false;
        }

        var parts = rowKey.Trim().Split('|');
        if (parts.Length < 3 || !string.Equals(parts[0], InventoryPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var kind = parts[2];
        return string.Equals(kind, Win32Kind, StringComparison.OrdinalIgnoreCase)
            || string.Equals(kind, MsixKind, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsPortableInventoryRowKey(string? rowKey)
    {
        if (string.IsNullOrWhiteSpace(rowKey))
        {
            return false;
        }

        var parts = rowKey.Trim().Split('|');
        return parts.Length >= 3
            && string.Equals(parts[0], InventoryPrefix, StringComparison.OrdinalIgnoreCase)
            && string.Equals(parts[2], PortableKind, StringComparison.OrdinalIgnoreCase);
    }

    public static bool TryParseInventoryRowKey(
        string? rowKey,
        out string scope,
        out string kind,
        out string identityHash,
        out string versionKey,
        out string installOn)
    {
        scope = kind = identityHash = versionKey = installOn = string.Empty;
        if (string.IsNullOrWhiteSpace(rowKey))
        {
            return false;
        }

        var parts = rowKey.Trim().Split('|');
        if (parts.Length < 6 || !string.Equals(parts[0], InventoryPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        scope = parts[1];
        kind = parts[2];
        identityHash = parts[3];
        versionKey = parts[4];
        installOn = parts[5];
        return true;
    }

    public static bool IsObservationRowKey(string? rowKey)
    {
        return !string.IsNullOrWhiteSpace(rowKey)
            && rowKey.Trim().StartsWith($"{ObservationPrefix}|{PortableKind}|", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Composite projection PartitionKey: one physical scope per device
    /// (<c>InventoryActive|{deviceId}</c>).
    /// </summary>
    public static string BuildActiveProjectionPartitionKey(string deviceId)
    {
        return ActiveProjectionPartitionPrefix + "|" + (deviceId ?? string.Empty).Trim();
    }

    /// <summary>
    /// Canonical fingerprint hash for one identity (name + vendor + optional portable path).
    /// Win32/MSIX omit path from the hash so executable relocation does not split identity.
    /// Scope is never part of the hash, so the same installer hashes identically across users.
    /// </summary>
    public static string BuildIdentityHash(string kind, string appName, string? appVendor, string? path = null)
    {
        var normalizedKind = NormalizeKind(kind);
        var name = NormalizeIdentityPart(appName);
        var vendor = NormalizeIdentityPart(appVendor);
        if (string.Equals(normalizedKind, PortableKind, StringComparison.OrdinalIgnoreCase))
        {
            return Hash16($"{name}|{vendor}|{BuildPathHash(path)}");
        }
        return Hash16(name + "|" + vendor);
    }

    public static string BuildPathHash(string? path)
    {
        return Hash16(NormalizePath(path));
    }

    public static string NormalizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        return path.Trim().Replace('/', '\\').ToLowerInvariant();
    }

    /// <summary>
    /// Normalized path safe for a single Azure Table <c>Path</c> property. Returns <c>null</c> when
    /// the input is blank; longer values are cut to <see cref="PathPropertyMaxLength"/>.
    /// </summary>
    public static string? NormalizePathForStorage(string? path)
    {
        var normalized = NormalizePath(path);
        if (string.IsNullOrEmpty(normalized))
        {
            return null;
        }

        return normalized.Length > PathPropertyMaxLength
            ? normalized[..PathPropertyMaxLength]
            : normalized;
    }

    public static string BuildVersionKey(string? version)
    {
        return BuildSafeRowKeySegment(version, SegmentMaxLength);
    }

    /// <summary>
    /// Order-independent SHA256-16 of a set of tokens. Sorted with an ordinal comparison over
    /// distinct non-blank tokens; empty input still yields deterministic hash of <c>"empty"</c>.
    /// </summary>
    public static string HashTokens(IEnumerable<string> rowKeys)
    {
        var distinct = rowKeys
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Select(key => key.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(key => key, StringComparer.Ordinal)
            .ToList();

        return distinct.Count == 0
            ? Hash16("empty")
            : Hash16(string.Join('\n', distinct));
    }

    private static string BuildSafeRowKeySegment(string? value, int maxLength)
    {
        var text = string.IsNullOrWhiteSpace(value) ? "unknown" : value.Trim();
        StringBuilder builder = new(text.Length);
        bool replaced = false;

        foreach (var character in text)
        {
            if (IsForbiddenRowKeyCharacter(character))
            {
                builder.Append('_');
                replaced = true;
            }
            else
            {
                builder.Append(character);
            }
        }

        var safe = builder.ToString();
        if (!replaced && safe.Length <= maxLength)
        {
            return safe;
        }

        var suffix = "~" + Hash16(text);
        var allowedPrefixLength = System.Math.Max(1, maxLength - suffix.Length);
        if (safe.Length > allowedPrefixLength)
        {
            safe = safe[..allowedPrefixLength];
        }

        return safe + suffix;
    }

    private static bool IsForbiddenRowKeyCharacter(char character)
    {
        return character <= 0x1F
            || character == 0x7F
            || character is '/' or '\\' or '#' or '?' or '|';
    }

    private static string NormalizeKind(string? kind)
    {
        var normalized = (kind ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            MsixKind => MsixKind,
            PortableKind => PortableKind,
            _ => Win32Kind
        };
    }

    private static string NormalizeIdentityPart(string? value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant();
    }

    private static string Hash16(string value)
    {
        // 16 hex chars keeps distinct RowKeys far above any realistic per-device app cardinality.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty))).ToLowerInvariant()[..16];
    }
}
