/*
 * Stores antivirus scan runs and scheduled scan definitions in two SQLite tables, AvScanResults
 * and ScheduledScans, through static methods that each open their own application connection.
 * CreateAvScanTable builds both tables, and MigrateAvScanTables hands the column lists below to
 * DatabaseMigration. SaveScanResult inserts a row when a scan starts and later closes that row
 * with its terminal status, marking abandoned open rows of the same Type as Stale. Scheduled scans
 * are upserted on a four-column unique key, read back ordered by time of day, and deleted by Id.
 * Every method logs its failure and rethrows it.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using SharedLib.Database;

using SharedLib.Helpers;

namespace SharedLib.DataTables.Diag
{
    /// <summary>
    /// One AvScanResults row. SaveScanResult leaves EndTimestamp unwritten on Started/Running rows,
    /// and GetScanHistory maps a missing, blank or unparseable end to null.
    /// </summary>
    public class AvScanResult
    {
        public int Id { get; set; }
        public string Type { get; set; } = "";
        public string Status { get; set; } = "";
        public DateTime StartTimestamp { get; set; }
        public DateTime? EndTimestamp { get; set; }
        public string Output { get; set; } = "";
        public string Result { get; set; } = "";
    }

    /// <summary>
    /// One ScheduledScans row. CustomPaths is stored as a single ';'-joined string, and both null
    /// and an empty list are stored as "" and read back as null.
    /// </summary>
    public class ScheduledAvScan
    {
        public int Id { get; set; }
        public string Type { get; set; } = "";
        public string Frequency { get; set; } = "";
        public TimeSpan TimeOfDay { get; set; }
        public List<string>? CustomPaths { get; set; }
        public bool Enabled { get; set; }
    }

    /// <summary>
    /// Every method creates and disposes its own connection and command, so no connection state is
    /// shared between calls.
    /// </summary>
    public static class AvScanData
    {
        // --- SQLite Table Schema ---
        private static readonly DatabaseMigration.ColumnDefinition[] AvScanResultsTableSchema =
        [
            new DatabaseMigration.ColumnDefinition("Id", "INTEGER PRIMARY KEY AUTOINCREMENT"),
            new DatabaseMigration.ColumnDefinition("Type", "TEXT"),
            new DatabaseMigration.ColumnDefinition("Status", "TEXT"),
            new DatabaseMigration.ColumnDefinition("StartTimestamp", "TEXT"),
            new DatabaseMigration.ColumnDefinition("EndTimestamp", "TEXT"),
            new DatabaseMigration.ColumnDefinition("Output", "TEXT"),
            new DatabaseMigration.ColumnDefinition("Result", "TEXT")
        ];

        /// <summary>
        /// This column list carries no UNIQUE constraint; the UNIQUE(Type, Frequency, TimeOfDay,
        /// CustomPaths) that SaveScheduledScan's ON CONFLICT clause targets is declared only in
        /// CreateAvScanTable.
        /// </summary>
        private static readonly DatabaseMigration.ColumnDefinition[] ScheduledScansTableSchema =
        [
            new DatabaseMigration.ColumnDefinition("Id", "INTEGER PRIMARY KEY AUTOINCREMENT"),
            new DatabaseMigration.ColumnDefinition("Type", "TEXT"),
            new DatabaseMigration.ColumnDefinition("Frequency", "TEXT"),
            new DatabaseMigration.ColumnDefinition("TimeOfDay", "TEXT"),
            new DatabaseMigration.ColumnDefinition("CustomPaths", "TEXT"),
            new DatabaseMigration.ColumnDefinition("Enabled", "INTEGER")
        ];

        /// <summary>
        /// Both statements use IF NOT EXISTS, so calling this against a database that already has
        /// the tables leaves them and their rows untouched.
        /// </summary>
        public static void CreateAvScanTable(SqliteConnection connection, ILogger? logger = null)
        {
            using var command = connection.CreateCommand();
            command.CommandText =
                "\n                CREATE TABLE IF NOT EXISTS AvScanResults (\n                    Id INTEGER PRIMARY KEY AUTOINCREMENT,\n                    Type TEXT,\n                    Status TEXT,\n                    StartTimestamp TEXT,\n                    EndTimestamp TEXT,\n                    Output TEXT,\n                    Result TEXT\n                );\n                CREATE TABLE IF NOT EXISTS ScheduledScans (\n                    Id INTEGER PRIMARY KEY AUTOINCREMENT,\n                    Type TEXT,\n                    Frequency TEXT,\n                    TimeOfDay TEXT,\n                    CustomPaths TEXT,\n                    Enabled INTEGER,\n                    UNIQUE(Type, Frequency, TimeOfDay, CustomPaths)\n                );";
            // Microsoft.Data.Sqlite runs every statement in the CommandText, so this one call
            // creates both tables.
            command.ExecuteNonQuery();

            logger?.LogInformation("AvScanResults and ScheduledScans tables created fresh.");
        }

        /// <summary>
        /// The two tables are passed to DatabaseMigration.MigrateTable one after the other, each
        /// with its own schema array from above.
        /// </summary>
        public static void MigrateAvScanTables(SqliteConnection connection, ILogger? logger = null)
        {
            DatabaseMigration.MigrateTable(connection, "AvScanResults", AvScanResultsTableSchema, logger);
            DatabaseMigration.MigrateTable(connection, "ScheduledScans", ScheduledScansTableSchema, logger);
        }

        /// <summary>
        /// Started or Running inserts a new open row. Any other status closes an existing open row
        /// of the same Type: first abandoned rows are marked Stale, then the best-matching open row
        /// gets the terminal values, and if none is open the method falls back to an existing
        /// matching row or a fresh insert.
        /// </summary>
        public static void SaveScanResult(AvScanResult result, ILogger? logger = null)
        {
            try
            {
                using var connection = DatabaseFactory.CreateApplicationConnection();
                using var command = connection.CreateCommand();

                // The comparison is exact and case-sensitive, so a status such as "running" takes
                // the terminal branch.
                if (result.Status == "Started" || result.Status == "Running")
                {
                    // Concurrent Started rows for the same Type are allowed; each scan
                    // row carries its own StartTimestamp.
                    command.CommandText =
                        "\n                        INSERT INTO AvScanResults (Type, Status, StartTimestamp, Output)\n                        VALUES ($type, $status, $start, $output);";
                    command.Parameters.AddWithValue("$type", result.Type);
                    command.Parameters.AddWithValue("$status", result.Status);
                    command.Parameters.AddWithValue("$start", DateTimeText.FormatUtc(result.StartTimestamp));
                    command.Parameters.AddWithValue("$output", result.Output);
                    command.ExecuteNonQuery();
                }
                else
                {
                    // Only stale-mark Started/Running rows that are neither the newest
                    // nor this scan's own row (i.e. abandoned rows from a previous run);
                    // this terminal write lands on its own row, else on the newest.
                    command.CommandText =
                        "\n                        UPDATE AvScanResults SET\n                            Status = 'Stale',\n                            EndTimestamp = $now,\n                            Result = 'Marked as stale: newer scan completed/failed/cancelled.'\n                        WHERE Type = $type AND (Status = 'Started' OR Status = 'Running') AND EndTimestamp IS NULL AND StartTimestamp <> $start\n                            AND Id NOT IN (\n                                SELECT Id FROM AvScanResults\n                                WHERE Type = $type AND (Status = 'Started' OR Status = 'Running') AND EndTimestamp IS NULL\n                                ORDER BY StartTimestamp DESC LIMIT 1\n                            );";
                    // Example: open rows of one Type started at 09:00, 10:00 and 11:00, and this
                    // result started at 10:00. The 11:00 row is the newest, so it is excluded, and
                    // the 10:00 row matches $start, so it is excluded too. Only the 09:00 row
                    // becomes Stale.
                    command.Parameters.AddWithValue("$now", DateTimeText.FormatUtc(DateTime.UtcNow));
                    command.Parameters.AddWithValue("$type", result.Type);
                    command.Parameters.AddWithValue("$start", DateTimeText.FormatUtc(result.StartTimestamp));
                    // This runs before the terminal update, so the "newest open row" exclusion is
                    // judged over the same open rows the next statement chooses from.
                    command.ExecuteNonQuery();

                    // The command is reused, so $type and $start are still bound from the stale
                    // update and only four parameters are added. "StartTimestamp = $start DESC"
                    // sorts an exact start match (1) ahead of the others (0), and then the newest
                    // start wins. If no open row exists, the subquery yields NULL, no Id matches,
                    // and zero rows are updated.
                    command.CommandText =
                        "\n                        UPDATE AvScanResults SET\n                            Status = $status,\n                            EndTimestamp = $end,\n                            Output = $output,\n                            Result = $result\n                        WHERE Id = (\n                            SELECT Id FROM AvScanResults\n                            WHERE Type = $type AND (Status = 'Started' OR Status = 'Running') AND EndTimestamp IS NULL\n                            ORDER BY StartTimestamp = $start DESC, StartTimestamp DESC LIMIT 1\n                        );";
                    command.Parameters.AddWithValue("$status", result.Status);
                    // A missing end time is stored as an empty string rather than NULL;
                    // GetScanHistory treats a blank end as null.
                    command.Parameters.AddWithValue("$end", result.EndTimestamp.HasValue ? DateTimeText.FormatUtc(result.EndTimestamp.Value) : "");
                    command.Parameters.AddWithValue("$output", result.Output);
                    command.Parameters.AddWithValue("$result", result.Result);

                    int updatedRows = command.ExecuteNonQuery();
                    // Zero rows means no open row of this Type was left, for example when this
                    // same terminal result was already saved or no start row was ever written.
                    if (updatedRows == 0)
                    {
                        // These values are formatted once and shared by both fallback statements.
                        string start = DateTimeText.FormatUtc(result.StartTimestamp);
                        string end = result.EndTimestamp.HasValue ? DateTimeText.FormatUtc(result.EndTimestamp.Value) : "";

                        // Clearing drops $now and the earlier bindings, so the new statement gets
                        // each name bound exactly once.
                        command.Parameters.Clear();
                        // This matches a row that already holds the same Type, Status,
                        // StartTimestamp and Output, and it refreshes only the end time and result
                        // on the highest such Id. COALESCE lets a NULL Output match an empty
                        // $output.
                        command.CommandText =
                            "\n                            UPDATE AvScanResults SET\n                                EndTimestamp = $end,\n                                Output = $output,\n                                Result = $result\n                            WHERE Id = (\n                                SELECT Id FROM AvScanResults\n                                WHERE Type = $type\n                                    AND Status = $status\n                                    AND StartTimestamp = $start\n                                    AND COALESCE(Output, '') = $output\n                                ORDER BY Id DESC LIMIT 1\n                            );";
                        command.Parameters.AddWithValue("$type", result.Type);
                        command.Parameters.AddWithValue("$status", result.Status);
                        command.Parameters.AddWithValue("$start", start);
                        command.Parameters.AddWithValue("$end", end);
                        command.Parameters.AddWithValue("$output", result.Output);
                        command.Parameters.AddWithValue("$result", result.Result);

                        // If even the fallback finds nothing, the full result is inserted as its
                        // own row with its terminal status.
                        if (command.ExecuteNonQuery() > 0)
                        {
                            logger?.LogDebug("Updated existing scan result fallback row: Type={Type}, Status={Status}, Start={StartTimestamp}", result.Type, result.Status, result.StartTimestamp);
                        }
                        else
                        {
                            command.Parameters.Clear();
                            command.CommandText =
                                "\n                                INSERT INTO AvScanResults (Type, Status, StartTimestamp, EndTimestamp, Output, Result)\n                                VALUES ($type, $status, $start, $end, $output, $result);";
                            command.Parameters.AddWithValue("$type", result.Type);
                            command.Parameters.AddWithValue("$status", result.Status);
                            command.Parameters.AddWithValue("$start", start);
                            command.Parameters.AddWithValue("$end", end);
                            command.Parameters.AddWithValue("$output", result.Output);
                            command.Parameters.AddWithValue("$result", result.Result);
                            command.ExecuteNonQuery();
                            logger?.LogDebug("Inserted scan result as new row due to missing start row: Type={Type}, Status={Status}, Start={StartTimestamp}", result.Type, result.Status, result.StartTimestamp);
                        }
                    }
                }

                logger?.LogInformation("Saved AV scan result: Type={Type}, Status={Status}, Start={StartTimestamp}", result.Type, result.Status, result.StartTimestamp);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error saving AV scan result: Type={Type}, Status={Status}, Start={StartTimestamp}", result.Type, result.Status, result.StartTimestamp);
                // The bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Rows come newest first by the stored StartTimestamp text. A maxRows of 0 returns an
        /// empty list, and a negative value lifts SQLite's LIMIT entirely.
        /// </summary>
        public static List<AvScanResult> GetScanHistory(ILogger? logger = null, int maxRows = 10)
        {
            var results = new List<AvScanResult>();
            try
            {
                using var connection = DatabaseFactory.CreateApplicationConnection();
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT Id, Type, Status, StartTimestamp, EndTimestamp, Output, Result FROM AvScanResults ORDER BY StartTimestamp DESC LIMIT $maxRows";
                command.Parameters.AddWithValue("$maxRows", maxRows);

                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    DateTime? startTimestamp = null;
                    DateTime? endTimestamp = null;

                    // A NULL or unparseable start does not drop the row; it is logged and later
                    // becomes DateTime.MinValue.
                    if (!reader.IsDBNull(3))
                    {
                        string startRaw = reader.GetString(3);
                        if (!DateTimeText.TryParseUtc(startRaw, out DateTime parsedStart))
                        {
                            logger?.LogWarning("[AvScanData] Invalid StartTimestamp for AV scan history row Id={Id}: '{StartTimestamp}'", reader.GetInt32(0), startRaw);
                        }
                        else
                        {
                            startTimestamp = parsedStart;
                        }
                    }

                    if (!reader.IsDBNull(4))
                    {
                        string endRaw = reader.GetString(4);
                        // A blank value is the empty string SaveScanResult writes when a result
                        // has no end time, so it is treated as absent without a warning.
                        if (!string.IsNullOrWhiteSpace(endRaw))
                        {
                            if (!DateTimeText.TryParseUtc(endRaw, out DateTime parsedEnd))
                            {
                                logger?.LogWarning("[AvScanData] Invalid EndTimestamp for AV scan history row Id={Id}: '{EndTimestamp}'", reader.GetInt32(0), endRaw);
                            }
                            else
                            {
                                endTimestamp = parsedEnd;
                            }
                        }
                    }

                    // A NULL Output or Result becomes "", which matches the property defaults.
                    results.Add(new AvScanResult
                    {
                        Id = reader.GetInt32(0),
                        Type = reader.GetString(1),
                        Status = reader.GetString(2),
                        StartTimestamp = startTimestamp ?? DateTime.MinValue, // will be MinValue if unparseable
                        EndTimestamp = endTimestamp,                           // null if not present or unparseable
                        Output = reader.IsDBNull(5) ? "" : reader.GetString(5),
                        Result = reader.IsDBNull(6) ? "" : reader.GetString(6)
                    });
                }
                logger?.LogInformation("Queried {Count} AV scan results from history.", results.Count);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error querying AV scan history.");
                throw;
            }
            return results;
        }

        /// <summary>
        /// This upserts on the four-column unique key: a new combination inserts a row, and an
        /// existing one only has Enabled overwritten and keeps its Id. On SQLite error code 5
        /// (database busy), it retries. retries-- &gt; 0 tests 3, 2, 1 and then 0, so there are up
        /// to three retries (four attempts), logged as 2, 1, 0 left. After that the filter is false
        /// and the general catch logs and rethrows.
        /// </summary>
        public static void SaveScheduledScan(ScheduledAvScan scan, ILogger? logger = null)
        {
            int retries = 3;
            while (true)
            {
                try
                {
                    using var connection = DatabaseFactory.CreateApplicationConnection();
                    using var command = connection.CreateCommand();
                    command.CommandText = "\n                        INSERT INTO ScheduledScans (Type, Frequency, TimeOfDay, CustomPaths, Enabled)\n                        VALUES ($type, $frequency, $timeOfDay, $customPaths, $enabled)\n                        ON CONFLICT(Type, Frequency, TimeOfDay, CustomPaths) DO UPDATE SET Enabled = $enabled;";
                    command.Parameters.AddWithValue("$type", scan.Type);
                    command.Parameters.AddWithValue("$frequency", scan.Frequency);
                    // TimeSpan.ToString() uses the constant format, such as "02:30:00", which
                    // GetScheduledScans parses back with TimeSpan.Parse. Because the key compares
                    // this text and the joined paths, the same paths in a different order form a
                    // separate row.
                    command.Parameters.AddWithValue("$timeOfDay", scan.TimeOfDay.ToString());
                    command.Parameters.AddWithValue("$customPaths", scan.CustomPaths != null ? string.Join(";", scan.CustomPaths) : "");
                    command.Parameters.AddWithValue("$enabled", scan.Enabled ? 1 : 0);
                    command.ExecuteNonQuery();
                    logger?.LogInformation("Saved scheduled scan: Type={Type}, Frequency={Frequency}, TimeOfDay={TimeOfDay}", scan.Type, scan.Frequency, scan.TimeOfDay);
                    break;
                }
                catch (SqliteException ex) when (ex.SqliteErrorCode == 5 && retries-- > 0)
                {
                    logger?.LogWarning(ex, "Database is locked, retrying SaveScheduledScan. Retries left: {Retries}", retries);
                    // The fixed 100 ms pause blocks the calling thread between attempts.
                    System.Threading.Thread.Sleep(100);
                }
                catch (Exception ex)
                {
                    logger?.LogError(ex, "Error saving scheduled scan: Type={Type}, Frequency={Frequency}, TimeOfDay={TimeOfDay}", scan.Type, scan.Frequency, scan.TimeOfDay);
                    throw;
                }
            }
        }

        /// <summary>
        /// Ordering is by the stored TimeOfDay text. For values under one day the constant format
        /// is zero-padded, so "02:30:00" sorts before "14:00:00" as the times do.
        /// </summary>
        public static List<ScheduledAvScan> GetScheduledScans(ILogger? logger = null)
        {
            var results = new List<ScheduledAvScan>();
            try
            {
                using var connection = DatabaseFactory.CreateApplicationConnection();
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT Id, Type, Frequency, TimeOfDay, CustomPaths, Enabled FROM ScheduledScans ORDER BY TimeOfDay ASC";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // An empty CustomPaths text is read back as null, otherwise it is split on
                    // ';'. Enabled is true only for the stored value 1.
                    results.Add(new ScheduledAvScan
                    {
                        Id = reader.GetInt32(0),
                        Type = reader.GetString(1),
                        Frequency = reader.GetString(2),
                        TimeOfDay = TimeSpan.Parse(reader.GetString(3)),
                        CustomPaths = string.IsNullOrWhiteSpace(reader.GetString(4)) ? null : reader.GetString(4).Split(';').ToList(),
                        Enabled = reader.GetInt32(5) == 1
                    });
                }
                logger?.LogInformation("Queried {Count} scheduled scans from DB.", results.Count);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error querying scheduled scans.");
                throw;
            }
            return results;
        }

        /// <summary>
        /// An Id that matches no row deletes nothing, raises no error and is still logged as
        /// removed.
        /// </summary>
        public static void RemoveScheduledScan(int id, ILogger? logger = null)
        {
            try
            {
                using var connection = DatabaseFactory.CreateApplicationConnection();
                using var command = connection.CreateCommand();
                command.CommandText = "DELETE FROM ScheduledScans WHERE Id = $id";
                command.Parameters.AddWithValue("$id", id);
                command.ExecuteNonQuery();
                logger?.LogInformation("Removed scheduled scan with Id={Id}", id);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error removing scheduled scan with Id={Id}", id);
                throw;
            }
        }
    }
}
