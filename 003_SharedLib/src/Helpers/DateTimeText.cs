using System.Globalization;

namespace SharedLib.Helpers;

/// <summary>
/// The one text form of timestamps stored in the database: invariant ISO 8601 UTC with a
/// fixed width, so that text order is time order in SQL comparisons and ORDER BY.
/// </summary>
public static class DateTimeText
{
    public const string UtcFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";

    /// <summary>Formats a time as UTC; an unspecified kind is taken as UTC already.</summary>
    public static string FormatUtc(DateTime value)
    {
        var utc = value.Kind == DateTimeKind.Local
            ? value.ToUniversalTime()
            : DateTime.SpecifyKind(value, DateTimeKind.Utc);
        return utc.ToString(UtcFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>Parses an ISO 8601 time; text without an offset is taken as UTC.</summary>
    public static bool TryParseUtc(string? text, out DateTime valueUtc)
    {
        if (!string.IsNullOrWhiteSpace(text)
            && DateTimeOffset.TryParse(text!.Trim(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
        {
            valueUtc = parsed.UtcDateTime;
            return true;
        }

        valueUtc = default;
        return false;
    }
}
