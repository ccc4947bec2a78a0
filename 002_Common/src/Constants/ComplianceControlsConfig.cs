using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Common.Constants;

/// <summary>
/// Loads and caches the compliance controls configuration from JSON.
/// Single source of truth for control metadata, standards mapping, check parameters,
/// and monitoring hooks — both server and agent read from this shared definition.
/// </summary>
public sealed class ComplianceControlsConfig
{
    public const int CurrentSchemaVersion = 1;

    private readonly IReadOnlyDictionary<string, ControlSpec> _byId;
    private readonly IReadOnlyDictionary<string, string> _signalTypeToControlId;

    /// <summary>SHA-256 hash of the raw JSON, used to detect drift across reports.</summary>
    public string ConfigVersionHash { get; }

    /// <summary>Schema version of this config file.</summary>
    public int SchemaVersion { get; }

    /// <summary>Minimum client schema version required.</summary>
    public int MinClientSchemaVersion { get; }

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private ComplianceControlsConfig(List<ControlSpec> controls, string hash, int schemaVersion,
        int minClientSchemaVersion)
    {
        _byId = controls.ToDictionary(c => c.ControlId, c => c, StringComparer.OrdinalIgnoreCase);
        _signalTypeToControlId = controls
            .Where(c => c.SignalType != null)
            .ToDictionary(c => c.SignalType!, c => c.ControlId, StringComparer.OrdinalIgnoreCase);
        ConfigVersionHash = hash;
        SchemaVersion = schemaVersion;
        MinClientSchemaVersion = minClientSchemaVersion;
    }

    /// <summary>
    /// Loads controls from a JSON string.
    /// Tolerates both the versioned wrapper { schemaVersion, minClientSchemaVersion,
    /// controls: [...] } and a bare array.
    /// </summary>
    public static ComplianceControlsConfig LoadFromJson(string json)
    {
        var hash = ComputeHash(json);
        var trimmed = json?.TrimStart() ?? string.Empty;
        if (trimmed.StartsWith('{'))
        {
            var wrapper = JsonSerializer.Deserialize<WrappedConfig>(trimmed, SerializerOptions)
                          ?? new WrappedConfig();
            var schema = wrapper.SchemaVersion > 0 ? wrapper.SchemaVersion : CurrentSchemaVersion;
            var minClient = wrapper.MinClientSchemaVersion > 0 ? wrapper.MinClientSchemaVersion : CurrentSchemaVersion;
            return new(wrapper.Controls ?? new(), hash, schema, minClient);
        }
        return new(
            JsonSerializer.Deserialize<List<ControlSpec>>(json ?? "[]", SerializerOptions) ?? new(),
            hash, CurrentSchemaVersion, CurrentSchemaVersion);
    }

    private static string ComputeHash(string json)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(json ?? string.Empty));
        // First 16 hex chars are plenty for drift detection and keep reports small.
        return Convert.ToHexString(bytes)[..16];
    }

    /// <summary>Returns all controls across every domain/group.</summary>
    public IReadOnlyCollection<ControlSpec> GetAll() => _byId.Values.ToList();

    /// <summary>Returns controls that the agent can check locally on the client machine.</summary>
    public IReadOnlyCollection<ControlSpec> GetClientControls() =>
        _byId.Values.Where(c => c.ClientCheckable).ToList();

    /// <summary>Returns the client-checkable controls that apply to a given platform.</summary>
    public IReadOnlyCollection<ControlSpec> GetClientControls(string platform) =>
        _byId.Values.Where(c => c.ClientCheckable && c.AppliesToPlatform(platform)).ToList();

    /// <summary>Returns controls that are not checked on the client machine.</summary>
    public IReadOnlyCollection<ControlSpec> GetNonClientControls() =>
        _byId.Values.Where(c => !c.ClientCheckable).ToList();

    /// <summary>Returns all controls that apply to a specific compliance standard.</summary>
    public IReadOnlyCollection<ControlSpec> GetByStandard(string standardId) =>
        _byId.Values.Where(c => c.Standards.Any(s =>
            s.Id.Equals(standardId, StringComparison.OrdinalIgnoreCase))).ToList();

    /// <summary>Looks up a single control by its ID.</summary>
    public ControlSpec? GetByControlId(string controlId) =>
        _byId.TryGetValue(controlId, out var def) ? def : null;

    /// <summary>Maps an agent signal type string to its control ID.</summary>
    public string? ControlIdForSignalType(string signalType) =>
        _signalTypeToControlId.TryGetValue(signalType, out var id) ? id : null;

    // -----------------------------------------------------------------------
    // Domain model
    // -----------------------------------------------------------------------

    public sealed class StandardMapping
    {
        [JsonPropertyName("id")] public string Id { get; init; } = "";
        [JsonPropertyName("ref")] public string Ref { get; init; } = "";
        [JsonPropertyName("title")] public string Title { get; init; } = "";
    }

    public sealed class CheckParams
    {
        [JsonPropertyName("namespace")] public string? Namespace { get; init; }
        [JsonPropertyName("query")] public string? Query { get; init; }
        [JsonPropertyName("field")] public string? Field { get; init; }
        [JsonPropertyName("transform")] public string? Transform { get; init; }
        [JsonPropertyName("keyPath")] public string? KeyPath { get; init; }
        [JsonPropertyName("fallbackKeyPath")] public string? FallbackKeyPath { get; init; }
        [JsonPropertyName("valueName")] public string? ValueName { get; init; }
        [JsonPropertyName("hive")] public string? Hive { get; init; }
        [JsonPropertyName("absentValue")] public string? AbsentValue { get; init; }
        [JsonPropertyName("maxSeconds")] public int? MaxSeconds { get; init; }
        [JsonPropertyName("maxAttempts")] public int? MaxAttempts { get; init; }
        [JsonPropertyName("minDurationMinutes")] public int? MinDurationMinutes { get; init; }
        [JsonPropertyName("minBytes")] public long? MinBytes { get; init; }
        [JsonPropertyName("minValue")] public int? MinValue { get; init; }
        // "command" check
        [JsonPropertyName("command")] public string? Command { get; init; }
        // "file_access" check
        [JsonPropertyName("filePath")] public string? FilePath { get; init; }
        // "grep_file" check
        [JsonPropertyName("grepPattern")] public string? GrepPattern { get; init; }
        // "plist" check (macOS)
        [JsonPropertyName("plistPath")] public string? PlistPath { get; init; }
        [JsonPropertyName("plistKey")] public string? PlistKey { get; init; }
        [JsonPropertyName("matchPattern")] public string? MatchPattern { get; init; }
    }

    /// <summary>
    /// Per-platform enforcement parameters.
    /// </summary>
    public sealed class EnforceParamSpec
    {
        [JsonPropertyName("platform")] public string Platform { get; init; } = "";
        [JsonPropertyName("source")] public string Source { get; init; } = "";
        [JsonPropertyName("keyPath")] public string? KeyPath { get; init; }
        [JsonPropertyName("valueName")] public string? ValueName { get; init; }
        [JsonPropertyName("dwordValue")] public int? DwordValue { get; init; }
        // platform-specific remediation commands + args
        [JsonPropertyName("command")] public string? Command { get; init; }
        [JsonPropertyName("filePath")] public string? FilePath { get; init; }
        [JsonPropertyName("fileContent")] public string? FileContent { get; init; }
    }

    public sealed class MonitorParams
    {
        [JsonPropertyName("type")] public string? Type { get; init; }
        [JsonPropertyName("hive")] public string? Hive { get; init; }
        [JsonPropertyName("keyPath")] public string? KeyPath { get; init; }
        [JsonPropertyName("valueName")] public string? ValueName { get; init; }
        [JsonPropertyName("wmiQuery")] public string? WmiQuery { get; init; }
    }

    public sealed class EvaluationSpec
    {
        [JsonPropertyName("rules")] public List<EvalRule>? Rules { get; init; }
        [JsonPropertyName("default")] public string? Default { get; init; }
        [JsonPropertyName("onAbsent")] public string? OnAbsent { get; init; }
        [JsonPropertyName("onError")] public string? OnError { get; init; }
    }

    public sealed class EvalRule
    {
        [JsonPropertyName("operand")] public JsonElement Operand { get; init; }
        [JsonPropertyName("op")] public string Op { get; init; } = "eq";
        [JsonPropertyName("verdict")] public string Verdict { get; init; } = "";
    }

    public sealed class ControlSpec
    {
        [JsonPropertyName("controlId")] public string ControlId { get; init; } = "";
        [JsonPropertyName("name")] public string Name { get; init; } = "";
        [JsonPropertyName("description")] public string Description { get; init; } = "";
        [JsonPropertyName("domain")] public string Domain { get; init; } = "";
        [JsonPropertyName("standards")] public List<StandardMapping> Standards { get; init; } = new();
        [JsonPropertyName("checkSource")] public string CheckSource { get; init; } = "manual";
        [JsonPropertyName("checkParams")] public CheckParams? CheckParams { get; init; }
        [JsonPropertyName("evaluation")] public EvaluationSpec? Evaluation { get; init; }
        [JsonPropertyName("expectedValue")] public string ExpectedValue { get; init; } = "";
        [JsonPropertyName("severity")] public int Severity { get; init; }
        [JsonPropertyName("monitorType")] public string MonitorType { get; init; } = "none";
        [JsonPropertyName("reattestationDays")] public int ReattestationDays { get; init; } = 365;
        [JsonPropertyName("unstableThreshold")] public int UnstableThreshold { get; init; } = 10;
        [JsonPropertyName("monitorParams")] public MonitorParams? MonitorParams { get; init; }
        [JsonPropertyName("clientCheckable")] public bool ClientCheckable { get; init; }
        [JsonPropertyName("requiresAdmin")] public bool RequiresAdmin { get; init; }
        [JsonPropertyName("platforms")] public List<string>? Platforms { get; init; }
        [JsonPropertyName("enforceable")] public bool Enforceable { get; init; }
        [JsonPropertyName("enforceByDefault")] public bool EnforceByDefault { get; init; }
        [JsonPropertyName("enforceParams")] public List<EnforceParamSpec>? EnforceParams { get; init; }
        /// <summary>Agent signal type, when one is wired to this control (else null).</summary>
        [JsonPropertyName("signalType")] public string? SignalType { get; init; }

        [JsonIgnore]
        public string StandardIds => string.Join(",", Standards.Select(s => s.Id));

        /// <summary>
        /// True when this control's platforms list says it applies to the given
        /// platform token (Windows/macOS/Linux), or when the list is absent.
        /// Server-side controls are not platform-scoped and always apply.
        /// </summary>
        public bool AppliesToPlatform(string platform)
        {
            if (!ClientCheckable) return true;
            if (Platforms is null || Platforms.Count == 0) return true; // absent -> applies everywhere
            return Platforms.Contains(platform, StringComparer.OrdinalIgnoreCase);
        }
    }

    private sealed class WrappedConfig
    {
        [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; init; }
        [JsonPropertyName("minClientSchemaVersion")] public int MinClientSchemaVersion { get; init; }
        [JsonPropertyName("controls")] public List<ControlSpec>? Controls { get; init; }
    }
}
