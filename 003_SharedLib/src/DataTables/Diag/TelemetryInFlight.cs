/*
 * Keeps a SQLite-backed buffer of telemetry signal rows, with each row pending (InFlight=0) or
 * being delivered (InFlight=1). Insert adds pending rows. MarkInFlight flags a batch, and the
 * batch then ends in Commit, which deletes the rows, or Rollback, which makes them pending again.
 * RestoreAll resets every flag and returns all remaining rows in id order, so undelivered rows
 * become pending again after a restart. Every method except CreateTable opens its own connection
 * through DatabaseFactory under one shared lock, and CreateTable must have run on that database
 * before any of them.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using SharedLib.Database;

namespace SharedLib.DataTables.Diag;

public static class TelemetryInFlight
{
    /// <summary>
    /// Serializes every method that opens its own connection, within this process only. It does not
    /// coordinate with other processes or other code that opens the same database file.
    /// </summary>
    private static readonly object _dbLock = new();

    public static void CreateTable(SqliteConnection connection, ILogger? logger = null)
    {
        using var cmd = connection.CreateCommand();
        // Both statements use IF NOT EXISTS, so a repeat call leaves an existing table, its index
        // and its rows untouched. The (InFlight, Id) index matches lookups that filter on the flag
        // and order by id.
        cmd.CommandText = """

                                  CREATE TABLE IF NOT EXISTS TelemetryInFlightTable (
                                      Id INTEGER PRIMARY KEY AUTOINCREMENT,
                                      SignalType TEXT NOT NULL,
                                      Expected TEXT,
                                      Actual TEXT,
                                      Severity INTEGER,
                                      DetailJson TEXT,
                                      HashRef TEXT,
                                      EmittedAtTicks INTEGER NOT NULL,
                                      InFlight INTEGER NOT NULL DEFAULT 0,
                                      CreatedAt TEXT NOT NULL
                                  );
                                  CREATE INDEX IF NOT EXISTS IX_TelemetryInFlightTable_InFlight
                                  ON TelemetryInFlightTable (InFlight, Id);
                          """;
        cmd.ExecuteNonQuery();

        if (logger != null)
            logger.LogInformation("TelemetryInFlightTable created or already exists.");
    }

    /// <summary>
    /// Writes a new signal row in its normalized (pre-drain) form.
    /// Returns the assigned row id.
    /// </summary>
    public static long Insert(
        string signalType,
        string? expected,
        string? actual,
        int? severity,
        string? detailJson,
        string? hashRef,
        long emittedAtTicks)
    {
        lock (_dbLock)
        {
            using var connection = DatabaseFactory.CreateApplicationConnection();
            using var command = connection.CreateCommand();
            // Both statements run on one connection, so last_insert_rowid() returns the id of the
            // row just inserted. InFlight is written as 0 explicitly. CreatedAt records the clock
            // at insert time, separate from the caller's EmittedAtTicks.
            command.CommandText = """

                                          INSERT INTO TelemetryInFlightTable
                                              (SignalType, Expected, Actual, Severity, DetailJson, HashRef, EmittedAtTicks, InFlight, CreatedAt)
                                          VALUES
                                              ($signalType, $expected, $actual, $severity, $detailJson, $hashRef, $emittedAtTicks, 0, $createdAt);
                                          SELECT last_insert_rowid();
                                  """;
            // SignalType is NOT NULL, so a null argument is stored as an empty string. The
            // optional values map to DBNull so their columns hold SQL NULL.
            command.Parameters.AddWithValue("$signalType", signalType ?? string.Empty);
            command.Parameters.AddWithValue("$expected", expected ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$actual", actual ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$severity", severity ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$detailJson", detailJson ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$hashRef", hashRef ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$emittedAtTicks", emittedAtTicks);
            command.Parameters.AddWithValue("$createdAt", SharedLib.Helpers.DateTimeText.FormatUtc(DateTime.UtcNow));

            var result = command.ExecuteScalar();
            // ExecuteScalar returns the first column of the last statement, and SQLite integers
            // arrive as long; Convert covers any other boxed numeric type.
            return result is long l ? l : Convert.ToInt64(result);
        }
    }

    /// <summary>
    /// Flips rows to InFlight=1.
    /// Idempotent — re-marking an already in-flight row is a no-op.
    /// </summary>
    public static void MarkInFlight(IEnumerable<long> ids, ILogger? logger = null)
    {
        // Copying to a list enumerates the input only once. An empty list then returns before any
        // connection is opened.
        var list = new List<long>(ids);
        if (list.Count == 0) return;

        lock (_dbLock)
        {
            using var connection = DatabaseFactory.CreateApplicationConnection();
            // All ids are flagged in one transaction. If any update throws, the transaction is
            // disposed without Commit and none of the flags are kept.
            using var tx = connection.BeginTransaction();

            using var command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = "UPDATE TelemetryInFlightTable SET InFlight = 1 WHERE Id = $id;";
            // One parameter object is prepared once, and only its Value changes for each id.
            var idParam = command.CreateParameter();
            idParam.ParameterName = "$id";
            command.Parameters.Add(idParam);

            foreach (var id in list)
            {
                idParam.Value = id;
                command.ExecuteNonQuery();
            }

            // An id with no row updates zero rows and raises no error. A duplicate id sets the
            // same flag again.
            tx.Commit();
        }
    }

    /// <summary>
    /// Deletes rows that have been fully delivered. Idempotent — missing ids are silently ignored.
    /// Returns the number of rows deleted.
    /// </summary>
    public static int Commit(IEnumerable<long> ids, ILogger? logger = null)
    {
        var list = new List<long>(ids);
        if (list.Count == 0) return 0;

        lock (_dbLock)
        {
            using var connection = DatabaseFactory.CreateApplicationConnection();
            using var tx = connection.BeginTransaction();

            using var command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = "DELETE FROM TelemetryInFlightTable WHERE Id = $id;";
            var idParam = command.CreateParameter();
            idParam.ParameterName = "$id";
            command.Parameters.Add(idParam);

            // Adds up the affected-row count of each delete. For ids [5, 7, 5] where rows 5 and 7
            // exist, the result is 1 + 1 + 0 = 2, because the second 5 was already deleted inside
            // this transaction.
            var deleted = 0;
            foreach (var id in list)
            {
                idParam.Value = id;
                deleted += command.ExecuteNonQuery();
            }

            // The count is returned only after the commit. An exception before this point discards
            // every delete in the batch.
            tx.Commit();
            return deleted;
        }
    }

    /// <summary>
    /// Clears InFlight back to 0 for the given rows. Idempotent.
    /// </summary>
    public static void Rollback(IEnumerable<long> ids, ILogger? logger = null)
    {
        var list = new List<long>(ids);
        if (list.Count == 0) return;

        lock (_dbLock)
        {
            using var connection = DatabaseFactory.CreateApplicationConnection();
            using var tx = connection.BeginTransaction();

            using var command = connection.CreateCommand();
            command.Transaction = tx;
            // Affects only rows that still exist, so rows already removed by Commit stay removed.
            command.CommandText = "UPDATE TelemetryInFlightTable SET InFlight = 0 WHERE Id = $id;";
            var idParam = command.CreateParameter();
            idParam.ParameterName = "$id";
            command.Parameters.Add(idParam);

            foreach (var id in list)
            {
                idParam.Value = id;
                command.ExecuteNonQuery();
            }

            tx.Commit();
        }
    }

    /// <summary>
    /// Reads all rows still in the table, ordered by id.
    ///
    /// The InFlight flag is first reset to 0 for every row, so the caller doesn't need to call
    /// Rollback() separately.
    /// </summary>
    public static List<InFlightRow> RestoreAll(ILogger? logger = null)
    {
        lock (_dbLock)
        {
            using var connection = DatabaseFactory.CreateApplicationConnection();

            // The reset clears every flagged row, whoever marked it. Calling this while a batch is
            // being delivered also returns that batch's rows as pending. It runs before the SELECT
            // on the same connection, so every returned row has InFlight 0.
            using (var reset = connection.CreateCommand())
            {
                reset.CommandText = "UPDATE TelemetryInFlightTable SET InFlight = 0 WHERE InFlight = 1;";
                var reset_count = reset.ExecuteNonQuery();
                if (reset_count > 0 && logger != null)
                    logger.LogWarning("[TelemetryInFlight] Reset {Count} orphaned in-flight rows from prior crash", reset_count);
            }

            using var command = connection.CreateCommand();
            // AUTOINCREMENT ids only grow, so ascending Id returns the rows in insertion order.
            command.CommandText = """

                                          SELECT Id, SignalType, Expected, Actual, Severity, DetailJson, HashRef, EmittedAtTicks
                                          FROM TelemetryInFlightTable
                                          ORDER BY Id ASC;
                                  """;

            using var reader = command.ExecuteReader();
            var rows = new List<InFlightRow>();
            while (reader.Read())
            {
                // The ordinals follow the SELECT list. Nullable columns are checked with IsDBNull
                // before they are read.
                rows.Add(new InFlightRow(
                    reader.GetInt64(0),
                    reader.GetString(1),
                    reader.IsDBNull(2) ? null : reader.GetString(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    reader.IsDBNull(4) ? null : reader.GetInt32(4),
                    reader.IsDBNull(5) ? null : reader.GetString(5),
                    reader.IsDBNull(6) ? null : reader.GetString(6),
                    reader.GetInt64(7)));
            }
            return rows;
        }
    }

    /// <summary>
    /// Snapshot of one buffered row. It leaves out the InFlight and CreatedAt columns.
    /// </summary>
    public sealed record InFlightRow(
        long Id,
        string SignalType,
        string? Expected,
        string? Actual,
        int? Severity,
        string? DetailJson,
        string? HashRef,
        long EmittedAtTicks);

    /// <summary>
    /// Count of rows still in the table.
    /// </summary>
    public static int Count()
    {
        lock (_dbLock)
        {
            using var connection = DatabaseFactory.CreateApplicationConnection();
            using var command = connection.CreateCommand();
            // Counts pending and in-flight rows alike.
            command.CommandText = "SELECT COUNT(*) FROM TelemetryInFlightTable;";
            var result = command.ExecuteScalar();
            // SQLite returns COUNT(*) as long, which is narrowed to int here.
            return result is long l ? (int)l : Convert.ToInt32(result);
        }
    }

    /// <summary>
    /// Wipes the entire in-flight signal buffer.
    /// Returns the number of rows removed.
    /// </summary>
    public static int ClearAll(ILogger? logger = null)
    {
        lock (_dbLock)
        {
            using var connection = DatabaseFactory.CreateApplicationConnection();
            using var command = connection.CreateCommand();
            // With no WHERE clause this also deletes rows that are in flight. AUTOINCREMENT keeps
            // later inserts from reusing the deleted ids.
            command.CommandText = "DELETE FROM TelemetryInFlightTable;";
            var removed = command.ExecuteNonQuery();
            if (logger != null)
                logger.LogInformation("[TelemetryInFlight] Cleared {Count} pending signal row(s)", removed);
            return removed;
        }
    }
}
