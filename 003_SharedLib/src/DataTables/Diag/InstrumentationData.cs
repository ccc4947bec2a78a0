/*
 * Keeps a local SQLite queue of diagnostic events and turns one UTC day's unsynced events into a
 * single size-capped JSON upload. AddFinding appends rows keyed by the UTC day of insertion.
 * BuildDailyBatchToUpload reads that day's unsynced rows in Id order, packs as many as fit under
 * 64 KiB into an envelope and returns the Ids it packed. MarkEntriesSynced then flags those Ids so
 * later builds skip them. The three methods share one static lock, so inserts, batch reads and
 * sync updates from this process do not interleave. CreateInstrumentationTable has to have run on
 * the application database first.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using SharedLib.Database;
using SharedLib.Helpers;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace SharedLib.DataTables.Diag;

public static class InstrumentationData
{
    /// <summary>
    /// Serializes every database access in this class within the process; each method still opens
    /// and disposes its own connection inside the lock.
    /// </summary>
    private static readonly object _dbLock = new();
    /// <summary>
    /// Cap on the UTF-8 size of the serialized batch envelope: 64 * 1024 = 65536 bytes.
    /// </summary>
    private const int MaxPayloadBytes = 64 * 1024;

    public static void CreateInstrumentationTable(SqliteConnection connection, ILogger? logger = null)
    {
        // The index matches the batch query's filter on DayKey and IsSynced and its ordering by
        // Id. Both statements use IF NOT EXISTS, so repeat calls leave an existing table and index
        // unchanged.
        const string sql = """
                CREATE TABLE IF NOT EXISTS InstrumentationTable (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    DayKey TEXT NOT NULL,
                    EventType TEXT NOT NULL,
                    PayloadJson TEXT NOT NULL,
                    CreatedAt TEXT NOT NULL,
                    IsSynced INTEGER NOT NULL DEFAULT 0,
                    SyncedAt TEXT
                );
                CREATE INDEX IF NOT EXISTS IX_InstrumentationTable_DayKey_Synced
                ON InstrumentationTable (DayKey, IsSynced, Id);
                """;

        using var createCmd = connection.CreateCommand();
        createCmd.CommandText = sql;
        createCmd.ExecuteNonQuery();
        logger?.LogInformation("InstrumentationTable created or already exists.");
    }

    public static void AddFinding(string eventType, object payload, ILogger? logger = null)
    {
        lock (_dbLock)
        {
            using var connection = DatabaseFactory.CreateApplicationConnection();
            using var cmd = connection.CreateCommand();
            var createdAt = DateTime.UtcNow;
            // DayKey is the UTC date as eight digits, year then month then day, so a batch build
            // given a UTC time on the same date matches it exactly.
            var dayKey = createdAt.ToString("yyyyMMdd");
            // A string payload is stored verbatim without being checked as JSON; anything else is
            // serialized. ParsePayload later embeds non-JSON text as a plain string.
            var payloadJson = payload is string s ? s : JsonSerializer.Serialize(payload);

            cmd.CommandText = """
                    INSERT INTO InstrumentationTable (DayKey, EventType, PayloadJson, CreatedAt, IsSynced)
                    VALUES ($dayKey, $eventType, $payloadJson, $createdAt, 0);
                    """;
            cmd.Parameters.AddWithValue("$dayKey", dayKey);
            // Null event types and payloads fall back to placeholder values so the NOT NULL
            // columns accept the insert.
            cmd.Parameters.AddWithValue("$eventType", eventType ?? "unknown");
            cmd.Parameters.AddWithValue("$payloadJson", payloadJson ?? "{}");
            cmd.Parameters.AddWithValue("$createdAt", DateTimeText.FormatUtc(createdAt));
            cmd.ExecuteNonQuery();

            logger?.LogDebug("[Instrumentation] Added finding EventType={EventType}, DayKey={DayKey}",
                eventType,
                dayKey);
        }
    }

    /// <summary>
    /// Returns null when the given UTC day has no unsynced rows. Otherwise IncludedIds lists
    /// exactly the rows placed in PayloadJson, which is what MarkEntriesSynced expects after an
    /// upload; rows left out stay unsynced and are returned again by a later call for the same day.
    /// </summary>
    public static InstrumentationDailyBatch? BuildDailyBatchToUpload(DateTime utcNow, ILogger? logger = null)
    {
        // Use UTC day so the whole day is uploaded regardless of client timezone
        lock (_dbLock)
        {
            using var connection = DatabaseFactory.CreateApplicationConnection();
            using var cmd = connection.CreateCommand();
            var dayKey = utcNow.ToString("yyyyMMdd");

            cmd.CommandText = """
                    SELECT Id, EventType, PayloadJson, CreatedAt
                    FROM InstrumentationTable
                    WHERE DayKey = $dayKey AND IsSynced = 0
                    ORDER BY Id ASC;
                    """;
            cmd.Parameters.AddWithValue("$dayKey", dayKey);

            using var reader = cmd.ExecuteReader();
            var rows = new List<(long Id, string EventType, string Payload, string CreatedAt)>();
            while (reader.Read())
            {
                // Null columns get defaults; a missing CreatedAt falls back to the build time.
                rows.Add((
                    reader.GetInt64(0),
                    reader.IsDBNull(1) ? "unknown" : reader.GetString(1),
                    reader.IsDBNull(2) ? "{}" : reader.GetString(2),
                    reader.IsDBNull(3) ? DateTimeText.FormatUtc(utcNow) : reader.GetString(3)));
            }

            if (rows.Count == 0)
            {
                return null;
            }

            var includedIds = new List<long>();
            var includedItems = new List<Dictionary<string, object?>>();

            foreach (var row in rows)
            {
                includedItems.Add(new Dictionary<string, object?>
                {
                    ["id"] = row.Id,
                    ["eventType"] = row.EventType,
                    ["createdAt"] = row.CreatedAt,
                    ["payload"] = ParsePayload(row.Payload)
                });

                // Each row is trial-added and the whole envelope reserialized to measure it, so
                // the check costs one serialization per row. Example: rows A, B, C where adding C
                // pushes the envelope past 65536 bytes; C is removed, the loop stops, and A and B
                // are sent with count 2 and skipped 1.
                var candidate = new
                {
                    dayKey,
                    generatedAt = DateTimeText.FormatUtc(utcNow),
                    count = includedItems.Count,
                    skipped = Math.Max(0, rows.Count - includedItems.Count),
                    entries = includedItems
                };

                var candidateJson = JsonSerializer.Serialize(candidate);
                if (Encoding.UTF8.GetByteCount(candidateJson) > MaxPayloadBytes)
                {
                    includedItems.RemoveAt(includedItems.Count - 1);
                    break;
                }

                // Ids are recorded only after the size check passes, keeping IncludedIds aligned
                // with the entries.
                includedIds.Add(row.Id);
            }

            // Reached when the first row alone exceeds the cap. Its raw payload text is cut to
            // 2048 characters and sent as a string with truncated set, so the batch carries at
            // least one row and, once marked synced, that row no longer blocks the rest of the
            // day.
            if (includedItems.Count == 0)
            {
                var row = rows[0];
                includedItems.Add(new Dictionary<string, object?>
                {
                    ["id"] = row.Id,
                    ["eventType"] = row.EventType,
                    ["createdAt"] = row.CreatedAt,
                    ["payload"] = Truncate(row.Payload, 2048),
                    ["truncated"] = true
                });

                includedIds.Add(row.Id);
            }

            // Rebuilt from the final list so count and skipped describe what was actually kept.
            var envelope = new
            {
                dayKey,
                generatedAt = DateTimeText.FormatUtc(utcNow),
                count = includedItems.Count,
                skipped = Math.Max(0, rows.Count - includedItems.Count),
                entries = includedItems
            };

            var payloadJson = JsonSerializer.Serialize(envelope);
            logger?.LogDebug(
                "[Instrumentation] Built daily batch DayKey={DayKey}, Included={Included}, Total={Total}",
                dayKey,
                includedItems.Count,
                rows.Count);

            return new InstrumentationDailyBatch
            {
                DayKey = dayKey,
                PayloadJson = payloadJson,
                IncludedIds = includedIds,
                TotalRecords = rows.Count
            };
        }
    }

    /// <summary>
    /// Builds one parameter per Id, for example Ids 5 and 9 become IN ($id0,$id1), so every value
    /// is bound rather than inlined. Null or empty lists return without opening a connection.
    /// </summary>
    public static void MarkEntriesSynced(List<long> ids, DateTime utcNow, ILogger? logger = null)
    {
        if (ids == null || ids.Count == 0)
        {
            return;
        }

        lock (_dbLock)
        {
            using var connection = DatabaseFactory.CreateApplicationConnection();
            using var cmd = connection.CreateCommand();

            var parameterNames = new List<string>(ids.Count);
            for (var i = 0; i < ids.Count; i++)
            {
                var parameterName = $"$id{i}";
                parameterNames.Add(parameterName);
                cmd.Parameters.AddWithValue(parameterName, ids[i]);
            }

            cmd.CommandText = """
                    UPDATE InstrumentationTable
                    SET IsSynced = 1,
                        SyncedAt = $syncedAt
                    WHERE Id IN (
                    """ + string.Join(",", parameterNames) + ");";

            cmd.Parameters.AddWithValue("$syncedAt", DateTimeText.FormatUtc(utcNow));
            cmd.ExecuteNonQuery();
            logger?.LogDebug("[Instrumentation] Marked {Count} instrumentation rows as synced", ids.Count);
        }
    }

    /// <summary>
    /// Parses the stored text so valid JSON is embedded as a nested value (a JsonElement under
    /// System.Text.Json) instead of a quoted string; any parse failure returns the original text,
    /// which is then embedded as a string.
    /// </summary>
    private static object ParsePayload(string payloadJson)
    {
        try
        {
            using var document = JsonDocument.Parse(payloadJson);
            return JsonSerializer.Deserialize<object>(document.RootElement.GetRawText()) ?? payloadJson;
        }
        catch
        {
            return payloadJson;
        }
    }

    /// <summary>
    /// Cuts by UTF-16 char count, not bytes; null or empty input comes back unchanged.
    /// </summary>
    private static string Truncate(string value, int maxChars)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maxChars)
        {
            return value;
        }

        return value.Substring(0, maxChars);
    }
}
