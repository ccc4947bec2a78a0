// Stand-in for Windows Defender as WindowsDefenderNative reaches it: the WMI classes of
// root\Microsoft\Windows\Defender (System.Management) and the Defender Operational event log
// (System.Diagnostics.Eventing.Reader). Windows Defender is a host program and is not rebuilt.
// SharedLib compiles this file only when it is not built on Windows; it holds only the members
// that WindowsDefenderNative calls.
//
// Its state is the Defender a user describes in one JSON file, named by the environment variable
// BRATETIA_DEFENDER_STATE: each WMI class name (MSFT_MpPreference, MSFT_MpComputerStatus,
// MSFT_MpThreat, MSFT_MpThreatDetection) holds a list of instances (property name -> value), and
// each event log name holds a list of events ({"Id", "TimeCreated", "Message"}). Put writes the
// changed properties back; every invoked method is appended to "Calls" and answers ReturnValue 0;
// MSFT_MpScan.Start also sets CurrentScanStatus to 1. Without the variable or the file, Defender
// is absent: WMI calls throw a ManagementException and the event log is not found.
using System.Collections;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace System.Management
{
    internal enum ManagementStatus
    {
        NotFound,
        AccessDenied,
        InvalidNamespace
    }

    internal class ManagementException : Exception
    {
        public ManagementException(ManagementStatus errorCode, string message) : base(message) => ErrorCode = errorCode;

        public ManagementStatus ErrorCode { get; }
    }

    internal static class DefenderState
    {
        private static readonly object Gate = new();

        private static string? FilePath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("BRATETIA_DEFENDER_STATE");
                return !string.IsNullOrWhiteSpace(path) && File.Exists(path) ? path : null;
            }
        }

        internal static JsonObject? TryLoad()
        {
            lock (Gate)
            {
                var path = FilePath;
                return path == null ? null : JsonNode.Parse(File.ReadAllText(path))!.AsObject();
            }
        }

        internal static JsonObject Load() =>
            TryLoad() ?? throw new ManagementException(ManagementStatus.InvalidNamespace,
                @"Invalid namespace root\Microsoft\Windows\Defender: Windows Defender is not present.");

        internal static void Update(Action<JsonObject> change)
        {
            lock (Gate)
            {
                var state = Load();
                change(state);
                File.WriteAllText(FilePath!, state.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            }
        }

        internal static JsonArray List(JsonObject state, string name) =>
            state[name] as JsonArray ?? (JsonArray)(state[name] = new JsonArray());

        internal static object? ToValue(JsonNode? node) => node switch
        {
            JsonArray array when array.All(item => item is JsonValue value && value.TryGetValue<string>(out _)) =>
                array.Select(item => item!.GetValue<string>()).ToArray(),
            JsonArray array => array.Select(ToValue).ToArray(),
            JsonValue value when value.TryGetValue<bool>(out var flag) => flag,
            JsonValue value when value.TryGetValue<long>(out var number) => number,
            JsonValue value when value.TryGetValue<double>(out var real) => real,
            JsonValue value => value.ToString(),
            _ => null
        };
    }

    internal sealed class ManagementPath
    {
        public ManagementPath(string path) => Path = path;

        internal string Path { get; }
    }

    internal sealed class ManagementScope
    {
        public ManagementScope(string path)
        {
        }

        public void Connect() => DefenderState.Load();
    }

    internal sealed class ObjectQuery
    {
        public ObjectQuery(string queryString) => QueryString = queryString;

        internal string QueryString { get; }
    }

    internal sealed class ManagementObjectSearcher : IDisposable
    {
        private readonly string className;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
            : this(string.Empty, query.QueryString)
        {
        }

        public ManagementObjectSearcher(string scope, string queryString) =>
            className = Regex.Match(queryString, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;

        public ManagementObjectCollection Get()
        {
            var instances = DefenderState.Load()[className] as JsonArray ?? new JsonArray();
            return new ManagementObjectCollection(instances
                .Select((instance, index) => new ManagementObject(className, index, instance!.AsObject()))
                .ToList());
        }

        public void Dispose()
        {
        }
    }

    internal sealed class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects) => this.objects = objects;

        public IEnumerator GetEnumerator() => objects.GetEnumerator();

        public void Dispose()
        {
        }
    }

    internal sealed class PropertyData
    {
        internal PropertyData(string name, object? value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object? Value { get; }
    }

    internal sealed class PropertyDataCollection : IEnumerable
    {
        private readonly Dictionary<string, object?> values;

        internal PropertyDataCollection(Dictionary<string, object?> values) => this.values = values;

        public PropertyData this[string propertyName] => values.TryGetValue(propertyName, out var value)
            ? new PropertyData(propertyName, value)
            : throw new ManagementException(ManagementStatus.NotFound, $"Not found: {propertyName}");

        public IEnumerator GetEnumerator() =>
            values.Select(pair => new PropertyData(pair.Key, pair.Value)).GetEnumerator();
    }

    internal class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object?> Values = new(StringComparer.OrdinalIgnoreCase);
        internal readonly HashSet<string> Changed = new(StringComparer.OrdinalIgnoreCase);

        public PropertyDataCollection Properties => new(Values);

        public object? this[string propertyName]
        {
            get => Properties[propertyName].Value;
            set
            {
                Values[propertyName] = value;
                Changed.Add(propertyName);
            }
        }

        public void Dispose()
        {
        }
    }

    internal class ManagementObject : ManagementBaseObject
    {
        private readonly string className;
        private readonly int index;

        internal ManagementObject(string className, int index, JsonObject? instance)
        {
            this.className = className;
            this.index = index;
            foreach (var property in instance ?? new JsonObject())
            {
                Values[property.Key] = DefenderState.ToValue(property.Value);
            }
        }

        public void Put() => DefenderState.Update(state =>
        {
            var instance = DefenderState.List(state, className)[index]!.AsObject();
            foreach (var name in Changed)
            {
                instance[name] = JsonSerializer.SerializeToNode(Values[name]);
            }
        });

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject? inParameters, object? options)
        {
            DefenderState.Update(state =>
            {
                var call = new JsonObject
                {
                    ["Class"] = className,
                    ["Method"] = methodName,
                    ["Time"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                };
                foreach (var parameter in inParameters?.Values ?? new Dictionary<string, object?>())
                {
                    call[parameter.Key] = JsonSerializer.SerializeToNode(parameter.Value);
                }

                DefenderState.List(state, "Calls").Add(call);
                if (className == "MSFT_MpScan" && methodName == "Start")
                {
                    foreach (var status in DefenderState.List(state, "MSFT_MpComputerStatus"))
                    {
                        status!["CurrentScanStatus"] = 1;
                    }
                }
            });

            var result = new ManagementBaseObject();
            result["ReturnValue"] = 0u;
            return result;
        }
    }

    internal sealed class ManagementClass : ManagementObject
    {
        public ManagementClass(ManagementScope scope, ManagementPath path, object? options)
            : base(path.Path, -1, null)
        {
        }

        public ManagementBaseObject GetMethodParameters(string methodName) => new();
    }

    internal static class ManagementDateTimeConverter
    {
        // DMTF text: yyyyMMddHHmmss.ffffff followed by the UTC offset in minutes (+060, -300).
        public static DateTime ToDateTime(string dmtfDate)
        {
            var clock = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            var offsetMinutes = int.Parse(dmtfDate.Substring(21), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(clock.AddMinutes(-offsetMinutes), DateTimeKind.Utc).ToLocalTime();
        }
    }
}

namespace System.Diagnostics.Eventing.Reader
{
    using System.Management;

    internal enum PathType
    {
        LogName,
        FilePath
    }

    internal sealed class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            Query = query;
        }

        public bool ReverseDirection { get; set; }

        internal string Path { get; }

        internal string Query { get; }
    }

    internal sealed class EventLogReader : IDisposable
    {
        private readonly Queue<EventRecord> records;

        public EventLogReader(EventLogQuery eventQuery)
        {
            var log = DefenderState.TryLoad()?[eventQuery.Path] as JsonArray
                ?? throw new InvalidOperationException($"The event log '{eventQuery.Path}' was not found.");
            var ids = Regex.Matches(eventQuery.Query, @"EventID\s*=\s*(\d+)").Cast<Match>()
                .Select(match => int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture))
                .ToHashSet();
            var matching = log
                .Select(entry => new EventRecord(
                    entry!["Id"]!.GetValue<int>(),
                    DateTime.Parse(entry["TimeCreated"]!.GetValue<string>(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime(),
                    entry["Message"]?.GetValue<string>()))
                .Where(record => ids.Count == 0 || ids.Contains(record.Id))
                .OrderBy(record => record.TimeCreated);
            records = new Queue<EventRecord>(eventQuery.ReverseDirection ? matching.Reverse() : matching);
        }

        public EventRecord? ReadEvent() => records.Count > 0 ? records.Dequeue() : null;

        public void Dispose()
        {
        }
    }

    internal sealed class EventRecord : IDisposable
    {
        private readonly string? message;

        internal EventRecord(int id, DateTime timeCreated, string? message)
        {
            Id = id;
            TimeCreated = timeCreated;
            this.message = message;
        }

        internal int Id { get; }

        public DateTime? TimeCreated { get; }

        public string? FormatDescription() => message;

        public void Dispose()
        {
        }
    }
}
