/*
 * Turns a check's status and raw string value into a verdict string using an EvaluationSpec.
 * Absent, NotApplicable, AccessDenied and Error statuses return the spec's OnAbsent or OnError
 * fallback at once. Any other status runs the rules in order: the first match supplies the
 * verdict, and if none match, Default or Unknown is returned. Both sides are compared as doubles
 * where possible, with "True" and "False" read as 1 and 0, before falling back to case-insensitive
 * string equality.
 */
using System.Globalization;
using System.Text.Json;

namespace Common.Constants;

/// <summary>
/// Declarative evaluation engine for compliance checks, matching raw check
/// results against data-driven rules from compliance.config.json.
/// </summary>
public static class ComplianceEvaluator
{
    public const string Unknown = "Unknown";
    public const string AccessDenied = "AccessDenied";

    public static string Evaluate(ComplianceControlsConfig.EvaluationSpec spec, ComplianceCheckStatus status, string? rawValue)
    {
        ArgumentNullException.ThrowIfNull(spec);

        // Any status not listed here falls through to rule matching against rawValue.
        switch (status)
        {
            case ComplianceCheckStatus.Absent:
            case ComplianceCheckStatus.NotApplicable:
                return spec.OnAbsent ?? Unknown;
            case ComplianceCheckStatus.AccessDenied:
                return spec.OnError ?? AccessDenied;
            case ComplianceCheckStatus.Error:
                return spec.OnError ?? Unknown;
        }

        if (spec.Rules is { Count: > 0 })
        {
            // Rules are tried in config order and the first match wins, so narrower rules must
            // come first.
            foreach (var rule in spec.Rules)
            {
                if (Matches(rule, rawValue))
                    return rule.Verdict ?? Unknown;
            }
        }

        return spec.Default ?? Unknown;
    }

    private static bool Matches(ComplianceControlsConfig.EvalRule rule, string? rawValue)
    {
        // A null value matches no rule, not even "ne", so evaluation drops to Default.
        if (rawValue is null) return false;

        // A null op counts as "eq", and surrounding spaces and case are ignored.
        var op = (rule.Op ?? "eq").Trim().ToLowerInvariant();
        // An "in" whose operand is not a JSON array never matches, and neither does an
        // unrecognized op.
        return op switch
        {
            "eq" => ValueEquals(rawValue, rule.Operand),
            "ne" => !ValueEquals(rawValue, rule.Operand),
            "gt" or "ge" or "lt" or "le" =>
                TryNumber(rawValue, out var a) && TryNumber(rule.Operand, out var b)
                    ? op switch { "gt" => a > b, "ge" => a >= b, "lt" => a < b, "le" => a <= b, _ => false }
                    : false,
            "in" when rule.Operand.ValueKind is JsonValueKind.Array =>
                rule.Operand.EnumerateArray().Any(x => ElementEquals(rawValue, x)),
            _ => false,
        };
    }

    private static bool ValueEquals(string rawValue, JsonElement operand) => ElementEquals(rawValue, operand);

    private static bool ElementEquals(string rawValue, JsonElement operand)
    {
        // Numbers are compared first, so "1.0" equals operand 1 and raw "true" equals operand 1.
        if (TryNumber(rawValue, out var a) && TryNumber(operand, out var b))
            return a == b;

        // Booleans become "True" or "False" to match raw text case-insensitively, and other
        // non-string kinds are compared as their JSON text.
        var expected = operand.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? (operand.GetBoolean() ? "True" : "False")
            : (operand.ValueKind == JsonValueKind.String ? operand.GetString() : operand.ToString());
        return string.Equals(rawValue, expected, StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryNumber(string? raw, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        // NumberStyles.Any with the invariant culture allows thousands separators, so "1,000"
        // parses as 1000.
        if (double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out value)) return true;
        if (string.Equals(raw, "True", StringComparison.OrdinalIgnoreCase)) { value = 1; return true; }
        if (string.Equals(raw, "False", StringComparison.OrdinalIgnoreCase)) { value = 0; return true; }
        return false;
    }

    private static bool TryNumber(JsonElement operand, out double value)
    {
        value = 0;
        // Booleans map to 1 and 0, and strings go through the string parser. Arrays, objects and
        // null are never numbers.
        return operand.ValueKind switch
        {
            JsonValueKind.Number => operand.TryGetDouble(out value),
            JsonValueKind.True => (value = 1) is 1,
            JsonValueKind.False => (value = 0) is 0,
            JsonValueKind.String => TryNumber(operand.GetString(), out value),
            _ => false,
        };
    }
}
