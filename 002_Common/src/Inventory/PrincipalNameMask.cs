namespace Common.Inventory;

/// <summary>
/// Shared masking utility for Windows account names. Masked form is suitable for
/// diagnostics and display — never for raw identity persistence.
/// </summary>
public static class PrincipalNameMask
{
    /// <summary>
    /// Masks the account name after the last backslash:
    /// '*' (length 1), &lt;c1&gt;* (length 2), &lt;c1&gt;***&lt;last&gt; (length &gt;= 3).
    /// Preserves the DOMAIN\ prefix; null or whitespace-only input returns unchanged.
    /// </summary>
    public static string? Mask(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return raw;
        }

        var trimmed = raw.Trim();
        var backslash = trimmed.LastIndexOf('\\');
        if (backslash < 0)
        {
            return MaskLeaf(trimmed);
        }

        var prefix = trimmed[..backslash];
        var leaf = trimmed[(backslash + 1)..];
        return prefix + "\\" + MaskLeaf(leaf);
    }

    private static string MaskLeaf(string leaf)
    {
        if (string.IsNullOrEmpty(leaf))
        {
            return leaf;
        }

        return leaf.Length switch
        {
            1 => "*",
            2 => leaf[0] + "*",
            _ => leaf[0] + "***" + leaf[^1]
        };
    }
}
