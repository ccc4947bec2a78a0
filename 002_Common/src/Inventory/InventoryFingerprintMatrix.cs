/*
 * Groups a device's Win32 and MSIX inventory row keys into scope|kind cells, each holding one
 * order-independent hash, and converts such matrices to and from newline-separated cellKey=hash
 * text. Cell keys are built by BuildCellKey and split again by ScopeOf, so both depend on the '|'
 * separator and on scope being the first segment; divergence checks look only at machine-scope
 * cells.
 */
using System.Security.Cryptography;

namespace Common.Inventory;

/// <summary>
/// Fingerprint Matrix: per-scope, per-kind canonical hash over the set of identity tokens for
/// one device. Serialized form <c>{scope}|{kind}={hash16}</c>.
/// Order-independent over the input set; empty cell returns a deterministic hash of <c>"empty"</c>.
/// </summary>
public static class InventoryFingerprintMatrix
{
    public const char CellKeySeparator = '|';

    public static string BuildCellKey(string? scope, string? kind)
    {
        // A blank scope becomes "m"; kind is trimmed and lower-cased while scope is only trimmed,
        // e.g. (null, " I ") gives "m|i".
        return $"{InventoryScope.NormalizeOrMachine(scope)}{CellKeySeparator}{(kind ?? string.Empty).Trim().ToLowerInvariant()}";
    }

    public static SortedDictionary<string, string> Compute(IEnumerable<string>? fingerprintRowKeys)
    {
        var groups = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        if (fingerprintRowKeys is not null)
        {
            foreach (var raw in fingerprintRowKeys)
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }

                var key = raw.Trim();
                // Portable keys and keys not starting with "inv" are dropped here; keys with fewer
                // than six segments are dropped by the parse below.
                if (!InventoryIdentityPolicy.IsFingerprintInventoryRowKey(key))
                {
                    continue;
                }

                if (!InventoryIdentityPolicy.TryParseInventoryRowKey(key, out var scope, out var kind, out _, out _, out _))
                {
                    continue;
                }

                // e.g. "inv|m|i|h1|v|t" lands in cell "m|i" and "inv|u-ab|x|h2|v|t" in cell
                // "u-ab|x".
                var cell = BuildCellKey(scope, kind);
                if (!groups.TryGetValue(cell, out var list))
                {
                    list = new List<string>();
                    groups[cell] = list;
                }
                list.Add(key);
            }
        }

        var matrix = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var (cell, tokens) in groups)
        {
            // A cell exists only if at least one key reached it; HashTokens makes its hash
            // independent of key order and of duplicates differing only in case.
            matrix[cell] = InventoryIdentityPolicy.HashTokens(tokens);
        }

        return matrix;
    }

    /// <summary>
    /// Serializes to deterministic wire contents: lines sorted by cell key, <c>\n</c> delimited,
    /// each line <c>{cellKey}={hash}</c>.
    /// </summary>
    public static string Serialize(IReadOnlyDictionary<string, string> matrix)
    {
        if (matrix is null || matrix.Count == 0)
        {
            return string.Empty;
        }

        // Sorted again because the argument may be any dictionary type, and the wire text must not
        // depend on its enumeration order.
        var lines = matrix
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => $"{kv.Key}={kv.Value}");
        return string.Join('\n', lines);
    }

    /// <summary>Parses <see cref="Serialize"/> output; malformed lines ignored.</summary>
    public static SortedDictionary<string, string> Parse(string? serialized)
    {
        var result = new SortedDictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(serialized))
        {
            return result;
        }

        foreach (var line in serialized.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var equalsAt = line.IndexOf('=');
            // Splits at the first '=', so a hash may contain '='; position 0 means an empty key
            // and the last position an empty hash, and such lines are skipped. A later line for
            // the same key overwrites an earlier one.
            if (equalsAt <= 0 || equalsAt >= line.Length - 1)
            {
                continue;
            }

            var key = line[..equalsAt].Trim();
            var hash = line[(equalsAt + 1)..].Trim();
            if (key.Length == 0 || hash.Length == 0)
            {
                continue;
            }

            result[key] = hash;
        }

        return result;
    }

    public static string ScopeOf(string? cellKey)
    {
        if (string.IsNullOrWhiteSpace(cellKey))
        {
            return InventoryScope.MachineScope;
        }

        var at = cellKey.IndexOf(CellKeySeparator);
        // Returns the text before the first '|'; blank input, no separator or a leading separator
        // yield "m", e.g. "u-ab|x" gives "u-ab" and "|i" gives "m".
        return at > 0 ? cellKey[..at] : InventoryScope.MachineScope;
    }

    /// <summary>
    /// Compares machine-scope cells only. Missing matrices compare as empty;
    /// a missing cell equals an empty hash.
    /// </summary>
    public static bool MachineScopeCellsDiverge(
        IReadOnlyDictionary<string, string>? asserted,
        IReadOnlyDictionary<string, string>? cloud)
    {
        asserted ??= EmptyMatrix;
        cloud ??= EmptyMatrix;

        var assertedMachine = MachineScopeKeys(asserted);
        var cloudMachine = MachineScopeKeys(cloud);
        foreach (var key in assertedMachine.Union(cloudMachine, StringComparer.Ordinal))
        {
            asserted.TryGetValue(key, out var assertedHash);
            cloud.TryGetValue(key, out var cloudHash);
            // A cell missing on one side reads as an empty hash, so asserted {"m|i"=h} against an
            // empty cloud matrix diverges; hashes compare ignoring case, and the first difference
            // returns.
            if (!string.Equals(assertedHash ?? string.Empty, cloudHash ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static IEnumerable<string> MachineScopeKeys(IReadOnlyDictionary<string, string> matrix)
    {
        return matrix.Keys.Where(k => InventoryScope.IsMachineScope(ScopeOf(k)));
    }

    private static readonly IReadOnlyDictionary<string, string> EmptyMatrix =
        new SortedDictionary<string, string>(StringComparer.Ordinal);
}
