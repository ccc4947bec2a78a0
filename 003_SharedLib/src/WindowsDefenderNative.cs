/*
 * Wraps Windows Defender's WMI provider and its Operational event log to write MSFT_MpPreference
 * properties, start scans and signature updates, and read threat detections and event history.
 * Every public method catches its own exceptions and reports failure through a result record, an
 * error string, false, or an empty or partial list. GetThreatDetections first maps active
 * MSFT_MpThreat entries by ThreatID and joins MSFT_MpThreatDetection rows against that map. It
 * then tops up the list with parsed detection events (ID 1116) from the last 24 hours, skipping
 * duplicates. StartMpScan calls IsScanRunning before invoking MSFT_MpScan.Start, and the class
 * keeps no mutable static state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace SharedLib;

/// <summary>
/// Provides methods to interact with Windows Defender via WMI root\Microsoft\Windows\Defender.
/// All methods are best-effort and fall back gracefully if Defender is unavailable or third-party AV is active.
/// </summary>
public static class WindowsDefenderNative
{
    /// <summary>
    /// Every WMI connection and query in this class targets this namespace.
    /// </summary>
    private const string DefenderNamespace = @"root\Microsoft\Windows\Defender";
    /// <summary>
    /// GetThreatDetections runs these two queries in order: the first builds the ThreatID metadata
    /// map and the second yields the detection rows joined against it.
    /// </summary>
    internal const string ThreatQuery = "SELECT * FROM MSFT_MpThreat";
    internal const string ThreatDetectionQuery = "SELECT * FROM MSFT_MpThreatDetection";
    /// <summary>
    /// Because events are read newest-first, reading stops at the first event older than the
    /// current UTC time minus this window.
    /// </summary>
    private static readonly TimeSpan ThreatEventLookback = TimeSpan.FromHours(24);

    /// <summary>
    /// ExtractDefenderEventField treats these labels as field boundaries, so a value runs from its
    /// own label to the nearest following label in this list. A new field parsed from event text
    /// must be added here, or the preceding field's value will absorb it.
    /// </summary>
    private static readonly string[] DefenderThreatEventFields =
    [
        "Name", "ID", "Severity", "Category", "Path", "Detection Origin",
        "Detection Type", "Detection Source", "User", "Process Name",
        "Security intelligence Version", "Engine Version"
    ];

    /// <summary>
    /// When Success is false, FailureCode holds a code such as ACCESS_DENIED. AppliedPropertyNames
    /// lists the keys that were written before the outcome, so on failure it shows partial
    /// progress.
    /// </summary>
    public sealed record MpPreferenceWriteResult(
        bool Success,
        string FailureCode,
        string Message,
        IReadOnlyList<string> AppliedPropertyNames);

    /// <summary>
    /// Writes each requested key onto the first MSFT_MpPreference instance. Keys the instance does
    /// not expose are skipped with a debug log and are left out of the applied list, so the result
    /// can be Success with fewer names than were requested.
    /// </summary>
    public static MpPreferenceWriteResult SetMpPreferenceSettings(
        IReadOnlyDictionary<string, object?> settings,
        ILogger? logger = null)
    {
        // An empty request succeeds without connecting to WMI.
        if (settings.Count == 0)
        {
            return new MpPreferenceWriteResult(
                true,
                string.Empty,
                "No preference changes requested.",
                Array.Empty<string>());
        }

        // Declared before the try block so every catch branch can report which keys were already
        // committed.
        var applied = new List<string>();

        try
        {
            var scope = new ManagementScope(DefenderNamespace);
            scope.Connect();

            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM MSFT_MpPreference"));
            using var objects = searcher.Get();
            // Only the first returned instance is used; if the query returns none, the result is
            // DEFENDER_PROVIDER_UNAVAILABLE.
            using var instance = objects.Cast<ManagementObject>().FirstOrDefault();
            if (instance == null)
            {
                return new MpPreferenceWriteResult(
                    false,
                    "DEFENDER_PROVIDER_UNAVAILABLE",
                    "MSFT_MpPreference instance not found.",
                    applied);
            }

            foreach (var setting in settings)
            {
                // The existence check compares property names case-insensitively against the
                // caller's key.
                var propertyExists = instance.Properties
                    .Cast<PropertyData>()
                    .Any(p => string.Equals(p.Name, setting.Key, StringComparison.OrdinalIgnoreCase));

                if (!propertyExists)
                {
                    logger?.LogDebug("[DefenderNative] Skipping unsupported MSFT_MpPreference property: {PropertyName}", setting.Key);
                    continue;
                }

                // Put runs after each property rather than once at the end. If the third of five
                // keys throws, the first two are already committed and appear in the result.
                instance[setting.Key] = setting.Value;
                instance.Put();
                applied.Add(setting.Key);
            }

            return new MpPreferenceWriteResult(
                true,
                string.Empty,
                "Defender preferences updated.",
                applied);
        }
        catch (UnauthorizedAccessException ex)
        {
            // This exception maps to the same ACCESS_DENIED code as a WMI AccessDenied status.
            logger?.LogWarning(ex, "[DefenderNative] Access denied while applying Defender preference settings");
            return new MpPreferenceWriteResult(
                false,
                "ACCESS_DENIED",
                ex.Message,
                applied);
        }
        catch (ManagementException ex)
        {
            logger?.LogWarning(ex, "[DefenderNative] WMI write failed while applying Defender preference settings");

            // Classification order matters. A ManagementStatus.AccessDenied error code wins first,
            // then any message containing "tamper" (case-insensitive) becomes TAMPER_BLOCKED, and
            // everything else stays PREFERENCE_WRITE_FAILED.
            var failureCode = "PREFERENCE_WRITE_FAILED";
            if (ex.ErrorCode == ManagementStatus.AccessDenied)
            {
                failureCode = "ACCESS_DENIED";
            }
            else if (!string.IsNullOrWhiteSpace(ex.Message) &&
                     ex.Message.Contains("tamper", StringComparison.OrdinalIgnoreCase))
            {
                failureCode = "TAMPER_BLOCKED";
            }

            return new MpPreferenceWriteResult(
                false,
                failureCode,
                ex.Message,
                applied);
        }
        catch (Exception ex)
        {
            // Any other exception is reported with the generic failure code and its message.
            logger?.LogWarning(ex, "[DefenderNative] Unexpected error while applying Defender preference settings");
            return new MpPreferenceWriteResult(
                false,
                "PREFERENCE_WRITE_FAILED",
                ex.Message,
                applied);
        }
    }

    #region MSFT_MpScan

    /// <summary>
    /// Initiates a Quick, Full, or Custom scan via MSFT_MpScan.Start.
    /// Returns the error string, or null on success.
    /// </summary>
    public static string? StartMpScan(uint scanType, string? scanPath = null, ILogger? logger = null)
    {
        // Any exception, including a failed connect, becomes the returned message; null is
        // returned only when Start reports 0.
        try
        {
            // Check if a scan is already running
            if (IsScanRunning(logger))
            {
                // Returns without contacting MSFT_MpScan. IsScanRunning returns false when its own
                // check fails, so a failed check never blocks a scan.
                return "A scan is already in progress on this device.";
            }

            var scope = new ManagementScope(DefenderNamespace);
            scope.Connect();

            using var scanClass = new ManagementClass(scope, new ManagementPath("MSFT_MpScan"), null);
            using var inParams = scanClass.GetMethodParameters("Start");
            // StartMpScan forwards the caller's value unchanged; MpScanType holds the constants
            // intended here.
            inParams["ScanType"] = scanType;
            // ScanPath is set only when it is non-blank, so a call without a path sends just
            // ScanType.
            if (!string.IsNullOrWhiteSpace(scanPath))
            {
                inParams["ScanPath"] = scanPath;
            }

            using var result = scanClass.InvokeMethod("Start", inParams, null);
            // A null result counts as ReturnValue 0, which is success. Any nonzero value becomes a
            // message such as "MSFT_MpScan.Start returned 5".
            var ret = result != null ? Convert.ToUInt32(result["ReturnValue"]) : 0u;

            if (ret != 0)
            {
                var msg = $"MSFT_MpScan.Start returned {ret}";
                logger?.LogWarning("[DefenderNative] {Message}", msg);
                return msg;
            }

            logger?.LogInformation("[DefenderNative] Scan started (type={ScanType})", scanType);
            return null;
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "[DefenderNative] StartMpScan failed");
            return ex.Message;
        }
    }

    /// <summary>
    /// Initiates a signature update via MSFT_MpComputerStatus.UpdateSignature.
    /// </summary>
    public static string? UpdateSignature(ILogger? logger = null)
    {
        // Acts on the first MSFT_MpComputerStatus instance only, because both outcomes return from
        // inside the loop.
        try
        {
            using var searcher = new ManagementObjectSearcher(DefenderNamespace,
                "SELECT * FROM MSFT_MpComputerStatus");
            foreach (ManagementObject obj in searcher.Get())
            {
                using (obj)
                {
                    using var result = obj.InvokeMethod("UpdateSignature", null, null);
                    // As in StartMpScan, a null result is treated as success and a nonzero
                    // ReturnValue becomes the error text.
                    var ret = result != null ? Convert.ToUInt32(result["ReturnValue"]) : 0u;
                    if (ret != 0)
                    {
                        var msg = $"MSFT_MpComputerStatus.UpdateSignature returned {ret}";
                        logger?.LogWarning("[DefenderNative] {Message}", msg);
                        return msg;
                    }

                    logger?.LogInformation("[DefenderNative] Signature update initiated");
                    return null;
                }
            }
            // Reached only when the query returns no instances.
            return "MSFT_MpComputerStatus instance not found";
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "[DefenderNative] UpdateSignature failed");
            return ex.Message;
        }
    }

    /// <summary>
    /// Checks whether a scan is currently in progress (CurrentScanStatus == 1).
    /// </summary>
    public static bool IsScanRunning(ILogger? logger = null)
    {
        // Only the first instance is read, and only a CurrentScanStatus of 1 counts as running.
        try
        {
            using var searcher = new ManagementObjectSearcher(DefenderNamespace,
                "SELECT CurrentScanStatus FROM MSFT_MpComputerStatus");
            foreach (ManagementObject obj in searcher.Get())
            {
                using (obj)
                {
                    // Convert.ToUInt32 turns a null property value into 0, so a missing status
                    // reads as not running.
                    var status = Convert.ToUInt32(obj["CurrentScanStatus"]);
                    return status == 1;
                }
            }
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "[DefenderNative] IsScanRunning check failed");
        }

        // No instance or any exception both yield false.
        return false;
    }

    #endregion

    #region MSFT_MpThreatDetection

    /// <summary>
    /// Represents a single Defender threat detection entry.
    /// </summary>
    public record MpThreatDetection(
        string  ThreatName,
        int     SeverityId,
        string  Resources,
        string  ProcessName,
        string  ThreatId            = "",
        int     CategoryId          = 0,
        DateTime? InitialDetectionTime = null,
        int     CleaningAction      = 0,
        bool    ActionSuccess       = false,
        int     ThreatStatusId      = 0,
        // Additional threat metadata fields (optional)
        string  Category            = "",
        string  DetectionOrigin     = "",
        string  DetectionType       = "",
        string  DetectionSource     = "",
        string  User                = "",
        string  SecurityIntelligenceVersion = "",
        string  EngineVersion       = "");

    /// <summary>
    /// Enumerates currently-known threats and their detection records from MSFT_MpThreatDetection.
    /// </summary>
    public static List<MpThreatDetection> GetThreatDetections(int maxCount = 50, ILogger? logger = null)
    {
        // Declared outside the try block so rows collected before a WMI failure are kept and still
        // passed to the event-log top-up.
        var results = new List<MpThreatDetection>();
        try
        {
            // First enumerate MSFT_MpThreat to build a ThreatID -> metadata map
            var threatMap = new Dictionary<ulong, (string name, int severityId, int categoryId)>();
            // Builds a map from ThreatID to name, severity and category. Detection rows carry only
            // the ID, so this map supplies their display fields.
            using (var threatSearcher = new ManagementObjectSearcher(DefenderNamespace, ThreatQuery))
            {
                foreach (ManagementObject obj in threatSearcher.Get())
                {
                    using (obj)
                    {
                        // Inactive threats are left out of the map, so their detection rows fall
                        // through to the "Unknown" branch below.
                        if (!SafeToBool(SafeGet(obj, "IsActive")))
                            continue;

                        var threatId = SafeGet(obj, "ThreatID");
                        if (threatId == null)
                            continue;
                        // A ThreatID that cannot convert to ulong throws to the outer catch, which
                        // ends the whole WMI stage.
                        var id = Convert.ToUInt64(threatId);
                        var name = SafeGet(obj, "ThreatName")?.ToString() ?? "Unknown";
                        var sev  = SafeToInt(SafeGet(obj, "SeverityID"));
                        var cat  = SafeToInt(SafeGet(obj, "CategoryID"));
                        // If a ThreatID repeats, the later entry overwrites the earlier one.
                        threatMap[id] = (name, sev, cat);
                    }
                }
            }

            using var searcher = new ManagementObjectSearcher(DefenderNamespace, ThreatDetectionQuery);
            int count = 0;
            foreach (ManagementObject obj in searcher.Get())
            {
                // The counter increases before the ThreatID check, so rows without an ID still use
                // up a slot. With maxCount 50, enumerating the 51st row ends the loop.
                if (count++ >= maxCount) break;
                using (obj)
                {
                    var threatIdRaw = SafeGet(obj, "ThreatID");
                    if (threatIdRaw == null) continue;
                    var tid = Convert.ToUInt64(threatIdRaw);

                    // A string-array value is joined with ";", so two paths a and b become "a;b".
                    // Any other value uses its ToString text.
                    var resources = SafeGet(obj, "Resources") is string[] arr
                        ? string.Join(";", arr)
                        : SafeGet(obj, "Resources")?.ToString() ?? "";
                    var processName = SafeGet(obj, "ProcessName")?.ToString() ?? "";
                    var detectionTime = SafeToDateTime(SafeGet(obj, "InitialDetectionTime"));
                    // CleaningActionID is read first, and CleaningAction is used only when the
                    // first is null.
                    var cleaningAction = SafeToInt(SafeGet(obj, "CleaningActionID") ?? SafeGet(obj, "CleaningAction"));
                    var actionSuccess = SafeToBool(SafeGet(obj, "ActionSuccess"));
                    var threatStatus = SafeToInt(SafeGet(obj, "ThreatStatusID"));
                    // Stored as invariant decimal text because the dedupe key compares it as text
                    // with IDs parsed from event messages.
                    var threatIdStr = tid.ToString(CultureInfo.InvariantCulture);

                    // WMI rows leave these text metadata fields empty; only detections parsed from
                    // event-log messages fill them.
                    var category = "";
                    var origin = "";
                    var detType = "";
                    var source = "";
                    var user = "";
                    var sigVersion = "";
                    var engineVersion = "";

                    // A matched row takes its name, severity and category from the MSFT_MpThreat
                    // map.
                    if (threatMap.TryGetValue(tid, out var meta))
                    {
                        results.Add(new MpThreatDetection(
                            meta.name, meta.severityId, resources, processName, threatIdStr,
                            meta.categoryId, detectionTime, cleaningAction, actionSuccess, threatStatus,
                            category, origin, detType, source, user, sigVersion, engineVersion));
                    }
                    else
                    {
                        // An unmatched row gets the name "Unknown", severity 2 (the number the
                        // event mapping gives "low") and category 0.
                        results.Add(new MpThreatDetection(
                            "Unknown", 2, resources, processName, threatIdStr, 0, detectionTime,
                            cleaningAction, actionSuccess, threatStatus,
                            category, origin, detType, source, user, sigVersion, engineVersion));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "[DefenderNative] GetThreatDetections failed");
        }

        // Runs even after a WMI failure, so the event log alone can still supply results.
        AppendRecentEventThreatDetections(results, maxCount, logger);
        return results;
    }

    /// <summary>
    /// Adds event-log detections to the WMI results until maxCount is reached, skipping any whose
    /// dedupe key is already present.
    /// </summary>
    private static void AppendRecentEventThreatDetections(
        List<MpThreatDetection> results,
        int maxCount,
        ILogger? logger)
    {
        // A list that is already full causes no event-log read.
        if (results.Count >= maxCount)
        {
            return;
        }

        try
        {
            // Seeded with the keys of the existing rows and compared case-insensitively, so a WMI
            // row and an event for the same threat and path count once.
            var seen = new HashSet<string>(
                results.Select(BuildThreatDetectionDedupeKey),
                StringComparer.OrdinalIgnoreCase);

            // Requests only the free slots. Duplicates dropped here are not refetched, so the list
            // can end below maxCount even when older events exist.
            foreach (var recent in GetRecentThreatDetectionEvents(maxCount - results.Count, ThreatEventLookback, logger))
            {
                if (!seen.Add(BuildThreatDetectionDedupeKey(recent)))
                {
                    continue;
                }

                results.Add(recent);
                if (results.Count >= maxCount)
                {
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "[DefenderNative] Failed to append recent Defender event-log detections");
        }
    }

    /// <summary>
    /// For example, ID 12, name Sample and resources C:\a give the key "12|Sample|C:\a".
    /// </summary>
    private static string BuildThreatDetectionDedupeKey(MpThreatDetection detection)
    {
        return $"{detection.ThreatId}|{detection.ThreatName}|{detection.Resources}";
    }

    /// <summary>
    /// Reads detection events (ID 1116) newest-first and stops at maxCount parsed detections or at
    /// the first event older than the lookback.
    /// </summary>
    private static List<MpThreatDetection> GetRecentThreatDetectionEvents(
        int maxCount,
        TimeSpan lookback,
        ILogger? logger)
    {
        var results = new List<MpThreatDetection>();
        // A zero or negative request returns an empty list without opening the log.
        if (maxCount <= 0)
        {
            return results;
        }

        try
        {
            var query = new EventLogQuery(
                "Microsoft-Windows-Windows Defender/Operational",
                PathType.LogName,
                "*[System[(EventID=1116)]]");
            // Newest-first order is what makes the cutoff break below correct: every later record
            // is older still.
            query.ReverseDirection = true;

            var cutoffUtc = DateTime.UtcNow.Subtract(lookback);

            using var reader = new EventLogReader(query);
            EventRecord? record;
            while (results.Count < maxCount && (record = reader.ReadEvent()) != null)
            {
                using (record)
                {
                    // A record without TimeCreated becomes DateTime.MinValue, which is always
                    // before the cutoff, so it ends the read.
                    var timeUtc = record.TimeCreated?.ToUniversalTime() ?? DateTime.MinValue;
                    if (timeUtc < cutoffUtc)
                    {
                        break;
                    }

                    // Per-record guard: a record whose description cannot be formatted or parsed
                    // is skipped without ending the loop.
                    try
                    {
                        var message = record.FormatDescription() ?? string.Empty;
                        // Messages with neither a name nor an ID are consumed but not added.
                        if (TryParseThreatDetectionEventMessage(timeUtc, message, out var detection))
                        {
                            results.Add(detection);
                        }
                    }
                    catch
                    {
                        // Ignore malformed event log entries and continue.
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "[DefenderNative] Failed to read recent Defender threat events");
        }

        return results;
    }

    /// <summary>
    /// Parses one formatted detection message into a detection record, returning false when the
    /// text is blank or has neither a Name nor an ID value.
    /// </summary>
    internal static bool TryParseThreatDetectionEventMessage(
        DateTime timeCreatedUtc,
        string message,
        out MpThreatDetection detection)
    {
        // Assigned first so the out value is defined on every false return.
        detection = new MpThreatDetection("Unknown", 0, string.Empty, string.Empty);
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        // Extract threat identification
        var threatName = ExtractDefenderEventField(message, "Name");
        var threatId = ExtractDefenderEventField(message, "ID");
        var severity = ExtractDefenderEventField(message, "Severity");
        
        // Extract additional metadata
        var category = ExtractDefenderEventField(message, "Category");
        var path = ExtractDefenderEventField(message, "Path");
        var detectionOrigin = ExtractDefenderEventField(message, "Detection Origin");
        var detectionType = ExtractDefenderEventField(message, "Detection Type");
        var detectionSource = ExtractDefenderEventField(message, "Detection Source");
        var user = ExtractDefenderEventField(message, "User");
        var processName = ExtractDefenderEventField(message, "Process Name");
        var sigVersion = ExtractDefenderEventField(message, "Security intelligence Version");
        var engineVersion = ExtractDefenderEventField(message, "Engine Version");

        // Either a name or an ID is enough; all other fields may be empty.
        if (string.IsNullOrWhiteSpace(threatName) && string.IsNullOrWhiteSpace(threatId))
        {
            return false;
        }

        var safeThreatName = string.IsNullOrWhiteSpace(threatName) ? "Unknown" : threatName;
        // Text such as "Severe" maps to 4, and unknown text maps to 0.
        var severityId = MapDefenderEventSeverityId(severity);

        // CategoryId, CleaningAction, ActionSuccess and ThreatStatusId stay at their defaults
        // because the message text is not parsed into them. Category is kept only as text.
        detection = new MpThreatDetection(
            safeThreatName,
            severityId,
            Resources: path,
            ProcessName: processName,
            ThreatId: threatId,
            CategoryId: 0,
            InitialDetectionTime: DateTime.SpecifyKind(timeCreatedUtc, DateTimeKind.Utc),
            CleaningAction: 0,
            ActionSuccess: false,
            ThreatStatusId: 0,
            Category: category,
            DetectionOrigin: detectionOrigin,
            DetectionType: detectionType,
            DetectionSource: detectionSource,
            User: user,
            SecurityIntelligenceVersion: sigVersion,
            EngineVersion: engineVersion);
        return true;
    }

    /// <summary>
    /// Returns the text after "fieldName:" up to the nearest later label from
    /// DefenderThreatEventFields, or to the end of the message. For "Name: Sample\r\n ID: 42", the
    /// field Name yields " Sample\r\n " before cleanup, which becomes "Sample".
    /// </summary>
    private static string ExtractDefenderEventField(string message, string fieldName)
    {
        var token = fieldName + ":";
        // Only the first case-insensitive occurrence of the label is used.
        var startIndex = message.IndexOf(token, StringComparison.OrdinalIgnoreCase);
        // A missing label yields an empty string rather than failing.
        if (startIndex < 0)
        {
            return string.Empty;
        }

        startIndex += token.Length;
        var endIndex = message.Length;
        foreach (var nextField in DefenderThreatEventFields)
        {
            // The field's own label is skipped so it cannot end its own value.
            if (string.Equals(nextField, fieldName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var nextToken = nextField + ":";
            var nextIndex = message.IndexOf(nextToken, startIndex, StringComparison.OrdinalIgnoreCase);
            // The closest following label wins, whatever its position in the list.
            if (nextIndex >= 0 && nextIndex < endIndex)
            {
                endIndex = nextIndex;
            }
        }

        var rawValue = message[startIndex..endIndex];
        // Runs of whitespace, including line breaks, collapse to single spaces and the ends are
        // trimmed.
        return Regex.Replace(rawValue, @"\s+", " ").Trim();
    }

    /// <summary>
    /// Matching is case-insensitive after trimming, so "  Severe " gives 4. Empty or unrecognised
    /// text gives 0.
    /// </summary>
    private static int MapDefenderEventSeverityId(string severity)
    {
        return severity.Trim().ToLowerInvariant() switch
        {
            "critical" => 5,
            "severe" or "high" => 4,
            "medium" or "moderate" => 3,
            "low" => 2,
            _ => 0
        };
    }

    /// <summary>
    /// A missing property or any exception while reading yields null, so callers handle absence
    /// with null checks alone.
    /// </summary>
    private static object? SafeGet(ManagementBaseObject obj, string propertyName)
    {
        try { return obj.Properties[propertyName]?.Value; }
        catch { return null; }
    }

    /// <summary>
    /// Null or unconvertible values become 0.
    /// </summary>
    private static int SafeToInt(object? v)
    {
        if (v == null) return 0;
        try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); } catch { return 0; }
    }

    /// <summary>
    /// Null or unconvertible values become false.
    /// </summary>
    private static bool SafeToBool(object? v)
    {
        if (v == null) return false;
        try { return Convert.ToBoolean(v, CultureInfo.InvariantCulture); } catch { return false; }
    }

    /// <summary>
    /// A DateTime value is relabelled UTC without shifting its clock value. Text is parsed as a WMI
    /// DMTF datetime and converted to UTC, and any parse failure yields null.
    /// </summary>
    private static DateTime? SafeToDateTime(object? v)
    {
        if (v == null) return null;
        try
        {
            if (v is DateTime dt) return DateTime.SpecifyKind(dt, DateTimeKind.Utc);

            var dateText = v.ToString();
            if (string.IsNullOrWhiteSpace(dateText)) return null;
            return ManagementDateTimeConverter.ToDateTime(dateText).ToUniversalTime();
        }
        catch { return null; }
    }

    #endregion

    #region Event Log History

    /// <summary>Represents a single Defender Operational event log entry.</summary>
    public record DefenderEventEntry(DateTime TimeCreated, string Message);

    /// <summary>
    /// Returns Defender Operational event log entries (event IDs 1116=ThreatDetected, 1001=ScanCompleted)
    /// newest-first, up to <paramref name="maxCount"/> entries.
    /// </summary>
    public static List<DefenderEventEntry> GetDefenderEventHistory(int maxCount = 50, ILogger? logger = null)
    {
        // Collects detection (1116) and scan-completed (1001) events with their formatted text,
        // newest-first.
        var results = new List<DefenderEventEntry>();
        try
        {
            // Query both IDs; EventLogReader.ReverseDirection gives newest-first.
            var query = new EventLogQuery(
                "Microsoft-Windows-Windows Defender/Operational",
                PathType.LogName,
                "*[System[(EventID=1116 or EventID=1001)]]");
            query.ReverseDirection = true;

            using var reader = new EventLogReader(query);
            int count = 0;
            EventRecord? record;
            // The count rises only after an entry is added, so a skipped malformed record does not
            // use a slot.
            while (count < maxCount && (record = reader.ReadEvent()) != null)
            {
                using (record)
                {
                    try
                    {
                        // A missing TimeCreated falls back to the current UTC time here, unlike
                        // the threat path, which treats it as the oldest possible time.
                        results.Add(new DefenderEventEntry(
                            record.TimeCreated?.ToUniversalTime() ?? DateTime.UtcNow,
                            record.FormatDescription() ?? string.Empty));
                        count++;
                    }
                    catch { /* skip malformed entries */ }
                }
            }
        }
        catch (Exception ex)
        {
            // A failure is logged and whatever was collected before it is returned.
            logger?.LogError(ex, "[DefenderNative] GetDefenderEventHistory failed");
        }

        return results;
    }

    #endregion

    // ── MpScanType constants ──────────────────────────────────────────────────
    public static class MpScanType
    {
        /// <summary>
        /// StartMpScan passes these values unchanged as the MSFT_MpScan.Start ScanType argument.
        /// </summary>
        public const uint Quick  = 1u;
        public const uint Full   = 2u;
        public const uint Custom = 3u;
    }
}
