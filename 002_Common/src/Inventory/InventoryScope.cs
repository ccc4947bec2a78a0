using System.Security.Cryptography;
using System.Text;

namespace Common.Inventory;

/// <summary>
/// Identity address scope for inventory rows: machine ('m'), or per user with a
/// SID-derived stable alias ('u-{hash}').
/// </summary>
public static class InventoryScope
{
    public const string MachineScope = "m";
    public const string UserScopePrefix = "u-";

    /// <summary>
    /// Stable user alias derived from a Windows account SID (never from username).
    /// Form: <c>u-{8hex}</c> where hash = SHA256(sid upper)[..8] as hex lowercase.
    /// </summary>
    public static string UserScopeFromSid(string sid)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sid, nameof(sid));
        var normalized = sid.Trim().ToUpperInvariant();
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        return UserScopePrefix + Convert.ToHexStringLower(digest)[..8];
    }

    public static bool IsMachineScope(string? scope)
    {
        return string.Equals((scope ?? string.Empty).Trim(), MachineScope, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsUserScope(string? scope)
    {
        return !string.IsNullOrWhiteSpace(scope)
            && scope.Trim().StartsWith(UserScopePrefix, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsValidScope(string? scope)
    {
        return IsMachineScope(scope) || IsUserScope(scope);
    }

    public static string NormalizeOrMachine(string? scope)
    {
        return string.IsNullOrWhiteSpace(scope) ? MachineScope : scope.Trim();
    }

    /// <summary>Scope segment from an inventory RowKey (<c>inv|{scope}|...</c>); machine if unparseable.</summary>
    public static string ScopeFromRowKey(string? inventoryRowKey)
    {
        if (string.IsNullOrWhiteSpace(inventoryRowKey))
        {
            return MachineScope;
        }

        var trimmed = inventoryRowKey.Trim();
        var tail = trimmed.StartsWith(InventoryIdentityPolicy.InventoryPrefix + "|", StringComparison.OrdinalIgnoreCase)
            ? trimmed[(InventoryIdentityPolicy.InventoryPrefix.Length + 1)..]
            : trimmed;
        var at = tail.IndexOf('|');
        var candidate = (at >= 0 ? tail[..at] : tail).Trim();
        if (IsMachineScope(candidate))
        {
            return MachineScope;
        }

        if (IsUserScope(candidate))
        {
            return candidate.ToLowerInvariant();
        }

        return MachineScope;
    }
}
