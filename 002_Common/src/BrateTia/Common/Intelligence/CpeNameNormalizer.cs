using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace BrateTia.Common.Intelligence;

/// <summary>
/// Normalises product / vendor names into a stable <b>CPE wire-encoding</b> (underscore
/// form) for matching against the NVD CPE dictionary, while producing a human-readable
/// space trace for diagnostics and partial-match decisions.
/// </summary>
/// <remarks>
/// <list type="number">
///   <item>Input is freeform. Examples:
///     <c>"Mozilla Firefox Enterprise 153.2.1.0 (x64 en-US)"</c>,
///     <c>"Adobe_Acrobat-Reader-DC-19"</c>, <c>"VMware Tools 11.0.0-10.8.0 (x86)"</c>.</item>
///   <item>Pipeline applied in fixed order:
///     <list type="bullet">
///       <item>Strip bitness markers and architecture tokens.</item>
///       <item>Strip a short trailing bracketed part.</item>
///       <item>Strip version words that introduce digits.</item>
///       <item>Strip a trailing locale suffix like <c>"-ro-md"</c> or <c>"-en-us"</c>.</item>
///       <item>Strip trailing dash versions, edition markers, trailing versions and
///         trailing years that follow alphabetic content.</item>
///       <item>Symbol-scrub: keep letters, digits, space, hyphen, dot and underscore.</item>
///       <item>Lowercase, collapse whitespace runs into a single underscore.</item>
///       <item>URL-encode the result.</item>
///     </list>
///   </item>
///   <item>Two outputs are exposed:
///     <list type="bullet">
///       <item><see cref="MatchingKey"/> — underscore-separated, URL-encoded; canonical
///         key used for cache + index lookup (e.g. <c>firefox_enterprise</c>).</item>
///       <item><see cref="SpaceForm"/> — the matching key with underscores replaced by
///         spaces for human-readable comparison at the partial-match decision point.</item>
///     </list>
///   </item>
/// </list>
/// </remarks>
public static partial class CpeNameNormalizer
{
    /// <summary>
    /// Strip a parenthesised bitness marker such as <c>"(64-bit)"</c> or <c>"(32 bit x86)"</c>.
    /// </summary>
    [GeneratedRegex(@"\s*\(\s*(32|64)[-\s]*bit(\s+(x86|x64))?\s*\)", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex ArchSuffixParens();

    [GeneratedRegex(@"\b(x86|x64|amd64|i386|arm64|aarch64|ia32)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex ArchTokens();

    [GeneratedRegex(@"\b(version|ver|v|build|rev|release)\s+(?=\d)", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex VersionPrefixWord();

    /// <summary>
    /// Locale suffixes as separate path segments: <c>"-ro-md"</c>, <c>"-en-us"</c>.
    /// Runs BEFORE DashVersionTail.
    /// </summary>
    [GeneratedRegex(@"\s*[-–]\s*[a-z]{2}([-_][a-z]{2,4})?\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex LocaleSuffix();

    [GeneratedRegex(@"\s*[-–]\s*v?\d+(\.\d+){1,4}([a-z][a-z0-9]*)?\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex DashVersionTail();

    /// <summary>
    /// Trailing version with optional maturity suffix (beta, alpha, rc, preview, etc.).
    /// </summary>
    [GeneratedRegex(@"\s+v?\d+(\.\d+){0,3}([a-z][a-z0-9]*)?(\s+(beta|alpha|rc|preview|pre|nightly|dev|stable|esr)(\s+\d+)?)?\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex TrailingVersion();

    [GeneratedRegex(@"\s+(edition|build|release|update|sp\d+|service\s*pack\s*\d*)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex EditionTail();

    [GeneratedRegex(@"\s+(19|20)\d{2}\s*$", RegexOptions.Compiled)]
    private static partial Regex YearTail();

    [GeneratedRegex(@"\s*[\(\[\{][^\)\]\}]{0,40}[\)\]\}]\s*$", RegexOptions.Compiled)]
    private static partial Regex BracketedTail();

    [GeneratedRegex(@"\s+", RegexOptions.Compiled)]
    private static partial Regex MultiSpace();

    /// <summary>
    /// Normalise a freeform product / version string into its canonical CPE wire-
    /// encoding plus a diagnostic trace.
    /// </summary>
    /// <param name="raw">The freeform input. Null / empty input returns an empty result.</param>
    /// <returns>
    /// A tuple of (final, trace). <c>final</c> is URL-encoded lowercase with underscores
    /// between tokens — the form NVD CPE dictionary lookups expect.
    /// <c>trace</c> is the diagnostic step-by-step transformation.
    /// </returns>
    public static (string Final, CpeNameNormalizationTrace Trace) Normalize(string? raw)
    {
        var trace = new CpeNameNormalizationTrace
        {
            Original = raw ?? string.Empty
        };

        if (string.IsNullOrWhiteSpace(raw))
        {
            trace.Final = string.Empty;
            return (string.Empty, trace);
        }

        var s = raw.Trim();

        // 1) Architecture suffixes (parenthesised first, then bare tokens).
        s = ApplyRule(s, ArchSuffixParens(), "strip-arch-paren", trace);
        s = ApplyRule(s, ArchTokens(), "strip-arch-token", trace);

        // 2) Trailing bracketed noise like "(en-US)" / "(2026-jul-09)" — but only if it
        //    was not already consumed by step 1.
        s = ApplyRule(s, BracketedTail(), "strip-bracketed-tail", trace, replaceWith: " ");

        // 3) "version " or "ver " prefix that introduces digits.
        s = ApplyRule(s, VersionPrefixWord(), "strip-version-word", trace, replaceWith: "");

        // 4) Locale suffix as its own path (e.g. "-ro-md", "-en-us"). Runs before
        //    DashVersionTail.
        s = ApplyRule(s, LocaleSuffix(), "strip-locale-suffix", trace, replaceWith: "");

        // 5) Trailing "-19.0" or "-1.2.3" tail (with optional suffix).
        s = ApplyRule(s, DashVersionTail(), "strip-dash-version", trace, replaceWith: "");

        // 6) Edition/build/release markers at the tail — run again after step 7 to
        //    handle suffixes like "Edition 150.1.09" or "Release 153.2.1.0".
        s = ApplyRule(s, EditionTail(), "strip-edition-tail", trace, replaceWith: "");

        // 7) Trailing version at the very end, then any edition marker it exposed.
        s = ApplyRule(s, TrailingVersion(), "strip-trailing-version", trace, replaceWith: "");
        s = ApplyRule(s, EditionTail(), "strip-edition-tail-2", trace, replaceWith: "");

        // 8) Tail year ("Authentication 2006") — only when preceded by alphabetic content.
        if (HasAlphaBeforeYear(s))
        {
            s = ApplyRule(s, YearTail(), "strip-year-suffix", trace, replaceWith: "");
        }

        // 9) Collapse whitespace.
        s = MultiSpace().Replace(s, " ").Trim();
        trace.AfterStripping = s;

        var final = SymbolScrubLowercaseUrlEncode(s);

        trace.Final = final;
        return (final, trace);
    }

    /// <summary>
    /// Convenience: just the <b>matching key</b> — URL-encoded, underscore-separated,
    /// lowercase. This is what cache indexes and CPE dictionary lookups key off.
    /// </summary>
    public static string MatchingKey(string? raw) => Normalize(raw).Final;

    /// <summary>
    /// Render the matching key as a human-readable space form for partial-match
    /// comparison and log lines. Inverse of the URL-encode + underscore-join step.
    /// </summary>
    public static string SpaceForm(string? matchingKey)
    {
        if (string.IsNullOrWhiteSpace(matchingKey))
            return string.Empty;

        // URL-decode first, then turn underscores back into spaces.
        var decoded = HttpUtility.UrlDecode(matchingKey) ?? matchingKey;
        var spaced = decoded.Replace('_', ' ').Trim();
        return spaced.ToLowerInvariant();
    }

    // ------------------------------------------------------------------

    private static string ApplyRule(
        string input,
        Regex rule,
        string ruleName,
        CpeNameNormalizationTrace trace,
        string replaceWith = " ")
    {
        var output = rule.Replace(input, replaceWith);
        if (!string.Equals(output, input, StringComparison.Ordinal))
        {
            trace.AppliedRules.Add(new CpeNameNormalizationStep(ruleName, input, output));
            return output.Trim();
        }
        return input;
    }

    /// <summary>
    /// Only strip a tail 4-digit year if there is alphabetic content BEFORE it.
    /// </summary>
    private static bool HasAlphaBeforeYear(string value)
    {
        var match = YearTail().Match(value);
        if (!match.Success) return false;
        // There must be at least one alpha char before the year match.
        return value.Substring(0, match.Index).Any(char.IsLetter);
    }

    /// <summary>
    /// Apply final URL-encoded lowercase wire form: keep letters, digits, space, hyphen,
    /// dot and underscore, lower, and replace whitespace runs with underscores. The
    /// encoding is performed LAST so the separator (underscore) is always present.
    /// </summary>
    private static string SymbolScrubLowercaseUrlEncode(string input)
    {
        // Compatibility-decompose accents and diacritics.
        var normalized = input.Normalize(NormalizationForm.FormKD);

        // First pass — drop marks, control/format characters and symbols, keep
        // letters / digits / simple separators.
        var sb = new StringBuilder(normalized.Length);
        foreach (var c in normalized)
        {
            var cat = char.GetUnicodeCategory(c);
            if (cat == System.Globalization.UnicodeCategory.NonSpacingMark
                || cat == System.Globalization.UnicodeCategory.Control
                || cat == System.Globalization.UnicodeCategory.Format
                || cat == System.Globalization.UnicodeCategory.MathSymbol
                || cat == System.Globalization.UnicodeCategory.CurrencySymbol
                || cat == System.Globalization.UnicodeCategory.ModifierSymbol
                || cat == System.Globalization.UnicodeCategory.OtherSymbol)
                continue;

            if (char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '.' || c == '_')
                sb.Append(c);
        }

        // Collapse whitespace to single underscore (matches NVD path convention and
        // avoids URL-encoded spaces).
        var ascii = MultiSpace().Replace(sb.ToString().ToLowerInvariant(), " ").Trim();
        var final = ascii.Replace(' ', '_');

        return HttpUtility.UrlEncode(final) is { } urlEncoded
            ? urlEncoded
            : final;
    }
}

/// <summary>
/// Diagnostic trace emitted by <see cref="CpeNameNormalizer.Normalize"/>.
/// Holds every rule that fired and the string at each transformation step.
/// </summary>
public sealed class CpeNameNormalizationTrace
{
    /// <summary>The raw input exactly as given.</summary>
    public string Original { get; set; } = string.Empty;

    /// <summary>String after all stripping rules ran, before URL-encoding.</summary>
    public string AfterStripping { get; set; } = string.Empty;

    /// <summary>The final URL-encoded, underscore-wire <b>matching key</b>.</summary>
    public string Final { get; set; } = string.Empty;

    /// <summary>List of (rule name, before, after) for each transformation that fired.</summary>
    public List<CpeNameNormalizationStep> AppliedRules { get; } = new();

    /// <summary>True if any stripping rule fired.</summary>
    public bool AnyRuleFired => AppliedRules.Count > 0;
}

public sealed record CpeNameNormalizationStep(
    string Rule,
    string Before,
    string After);
