/*
 * Stores application settings and state in a key-value SQLite table where each key holds an
 * integer or a text value, plus a separate version number. InitAndLoadData is the setup step: it
 * records the logger used by every other method, creates or migrates the table, and writes the
 * build version and, unless skipped, OS details. The getters and setters take an optional
 * connection; when none is given they open an application connection and dispose it themselves,
 * while a passed-in connection stays open. Scan timestamps are kept as DateTime ticks in the
 * integer column and read back as DateTime.MinValue when missing.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using SharedLib.Database;
using System;
using System.Runtime.InteropServices;

namespace SharedLib.DataTables.Diag;

public static class MetaData
{
    /// <summary>
    /// Set only by InitAndLoadData; until then every log call in this class is skipped through the
    /// null-conditional operator.
    /// </summary>
    private static ILogger? _logger;

    public static void InitAndLoadData(
        ILogger logger,
        SqliteConnection connection,
        bool skipOSVersion = false)
    {
        _logger = logger;
        _logger.LogInformation("Initializing and loading metadata.");

        // Table creation and the Version column migration come before any read or write below, all
        // of which query MetadataTable.
        CreateMetadataTable(connection);

        logger.LogInformation("Loading metadata...");

        // Add a row for the app build version
        var appBuildVersion = typeof(MetaData).Assembly.GetName().Version?.ToString() ?? "unknown";
        // UpdateValue skips the write when the stored text already equals this version and the
        // integer column is empty, so restarts on the same build do not rewrite the row.
        UpdateValue("AppBuildVersion", connection, textValue: appBuildVersion);
        logger.LogInformation("App Build Version: {Version}", appBuildVersion);

        // Log the license status
        var (licIntValue, licValue) = GetValue("License", connection);

        // A missing row and a row with both columns null read the same here, and both are reported
        // as unlicensed.
        if (licValue == null && licIntValue == null)
        {
            logger.LogInformation("No license present (unlicensed state).");
        }
        else
        {
            logger.LogInformation("License entry found: {License}", licValue ?? licIntValue?.ToString());
        }

        // Log and save the OS version if not skipping
        if (!skipOSVersion)
        {
            logger.LogInformation("OS Description: {Description}", RuntimeInformation.OSDescription);
            logger.LogInformation("OS Architecture: {Architecture}", RuntimeInformation.OSArchitecture);
            var osVersion = GetOSVersion();
            logger.LogInformation("OS Version: {Version}", osVersion);

            UpdateValue("OSVersion", connection, textValue: osVersion);
            UpdateValue("OSDescription", connection, textValue: RuntimeInformation.OSDescription);
            // The architecture enum name is stored lower-cased, for example x64 or arm64.
            UpdateValue("OSArchitecture", connection, textValue: RuntimeInformation.OSArchitecture.ToString().ToLower());
        }
        else
        {
            logger.LogInformation("Skipping OS version metadata update.");
        }
    }

    /// <summary>
    /// Returns (null, null) when the key has no row, otherwise both stored columns; rows written by
    /// UpdateValue hold at most one of them because each write clears the other. Invalid keys throw
    /// before the database is touched.
    /// </summary>
    public static (long? IntValue, string? TextValue) GetValue(string key, SqliteConnection? connection = null)
    {
        ValidateKey(key);
        _logger?.LogDebug("Getting value for key: {Key}", key);
        // Tracks whether this call opened the connection, so finally disposes only its own and
        // never the caller's.
        var ownConnection = false;

        if (connection == null)
        {
            connection = DatabaseFactory.CreateApplicationConnection();
            ownConnection = true;
        }

        try
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = """
                    SELECT IntValue, TextValue
                    FROM MetadataTable
                    WHERE Key = $key
                    """;

            cmd.Parameters.AddWithValue("$key", key);

            using var reader = cmd.ExecuteReader();

            // Key is UNIQUE, so at most one row can match.
            if (reader.Read())
            {
                long? result = reader.IsDBNull(0) ? null : reader.GetInt64(0);
                var textValue = reader.IsDBNull(1) ? null : reader.GetString(1);
                _logger?.LogDebug("Found value for key: {Key}, IntValue: {IntValue}, TextValue: {TextValue}", key, result, textValue);
                return (result, textValue);
            }
            else
            {
                _logger?.LogDebug("No value found for key: {Key}", key);
                return (null, null);
            }
        }
        finally
        {
            if (ownConnection)
            {
                connection.Dispose();
            }
        }
    }

    /// <summary>
    /// Reads the Version column alone; no row and a NULL Version both give 0, the same as the
    /// column default.
    /// </summary>
    public static long GetVersion(string key, SqliteConnection? connection = null)
    {
        ValidateKey(key);
        _logger?.LogDebug("Getting version for key: {Key}", key);
        var ownConnection = false;

        if (connection == null)
        {
            connection = DatabaseFactory.CreateApplicationConnection();
            ownConnection = true;
        }

        try
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = """
                    SELECT Version
                    FROM MetadataTable
                    WHERE Key = $key
                    """;

            cmd.Parameters.AddWithValue("$key", key);

            var scalar = cmd.ExecuteScalar();
            // SQLite integers normally arrive as long; Convert covers any other numeric type the
            // provider returns.
            return scalar == null || scalar == DBNull.Value
                ? 0L
                : scalar is long l ? l : Convert.ToInt64(scalar);
        }
        finally
        {
            if (ownConnection)
            {
                connection.Dispose();
            }
        }
    }

    /// <summary>
    /// Sets exactly one value column and clears the other. If both values are given, intValue wins.
    /// If neither is given, ArgumentException is thrown, passes the SqliteException handler and
    /// still lets finally dispose an owned connection.
    /// </summary>
    public static void UpdateValue(
        string key,
        SqliteConnection? connection = null,
        long? intValue = null,
        string? textValue = null)
    {
        ValidateKey(key);
        var ownConnection = false;
        if (connection == null)
        {
            connection = DatabaseFactory.CreateApplicationConnection();
            ownConnection = true;
        }

        try
        {
            // Read on the same connection, so an owned connection is not opened twice.
            var (currentIntValue, currentTextValue) = GetValue(key, connection);

            // Skips the write only when the stored row already holds this value in that column and
            // nothing in the other. Example: stored (5, null) with intValue 5 returns early;
            // stored (5, "x") is rewritten, clearing the text.
            if (intValue != null && currentIntValue == intValue && currentTextValue == null)
            {
                _logger?.LogDebug("Skipping metadata update for key: {Key} because int value is unchanged", key);
                return;
            }
            if (textValue != null && currentTextValue == textValue && currentIntValue == null)
            {
                _logger?.LogDebug("Skipping metadata update for key: {Key} because text value is unchanged", key);
                return;
            }

            _logger?.LogDebug("Persisting metadata value for key: {Key}, IntValue: {IntValue}, TextValue: {TextValue}", key, intValue, textValue);
            using var cmd = connection.CreateCommand();

            if (intValue != null)
            {
                // Upsert on the UNIQUE Key: a new key is inserted, an existing one has IntValue
                // replaced and TextValue cleared. Neither branch touches Version.
                cmd.CommandText = """
                        INSERT INTO MetadataTable (Key, IntValue, TextValue)
                        VALUES ($key, $intValue, NULL)
                        ON CONFLICT(Key) DO UPDATE SET IntValue = excluded.IntValue, TextValue = NULL;
                        """;

                cmd.Parameters.AddWithValue("$key", key);
                cmd.Parameters.AddWithValue("$intValue", intValue.Value);
            }
            else if (textValue != null)
            {
                cmd.CommandText = """
                        INSERT INTO MetadataTable (Key, IntValue, TextValue)
                        VALUES ($key, NULL, $textValue)
                        ON CONFLICT(Key) DO UPDATE SET IntValue = NULL, TextValue = excluded.TextValue;
                        """;

                cmd.Parameters.AddWithValue("$key", key);
                cmd.Parameters.AddWithValue("$textValue", textValue);
            }
            else
            {
                _logger?.LogWarning("UpdateValue called with neither intValue nor textValue for key: {Key}", key);
                throw new ArgumentException("Either intValue or textValue must be provided.");
            }
            cmd.ExecuteNonQuery();
            _logger?.LogDebug("Successfully updated value for key: {Key}", key);
        }
        catch (SqliteException ex)
        {
            _logger?.LogError(ex, "Error updating value for key: {Key}: {Message}", key, ex.Message);
            throw;
        }
        finally
        {
            if (ownConnection)
            {
                connection.Dispose();
            }
        }
    }

    /// <summary>
    /// Writes Version and TextValue for a key with no unchanged-value check. A new row gets
    /// IntValue NULL; an existing row keeps its IntValue, and a null textValue clears its
    /// TextValue.
    /// </summary>
    public static void UpdateVersion(string key, long version, SqliteConnection? connection = null, string? textValue = null)
    {
        ValidateKey(key);

        _logger?.LogDebug("Updating version for key: {Key}, Version: {Version}", key, version);
        var ownConnection = false;

        if (connection == null)
        {
            connection = DatabaseFactory.CreateApplicationConnection();
            ownConnection = true;
        }

        try
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = """
                    INSERT INTO MetadataTable (Key, IntValue, TextValue, Version)
                    VALUES ($key, NULL, $textValue, $version)
                    ON CONFLICT(Key) DO UPDATE SET Version = excluded.Version, TextValue = excluded.TextValue;
                    """;

            cmd.Parameters.AddWithValue("$key", key);
            cmd.Parameters.AddWithValue("$version", version);
            // Null text is bound as DBNull.Value so the column receives SQL NULL.
            cmd.Parameters.AddWithValue("$textValue", textValue ?? (object)DBNull.Value);
            cmd.ExecuteNonQuery();
        }
        catch (SqliteException ex)
        {
            _logger?.LogError(ex, "Error updating version for key: {Key}: {Message}", key, ex.Message);
            throw;
        }
        finally
        {
            if (ownConnection)
            {
                connection.Dispose();
            }
        }
    }

    /// <summary>
    /// Runs the CREATE and then EnsureVersionColumn, because CREATE TABLE IF NOT EXISTS leaves an
    /// existing table's columns as they are. SQLite errors are logged and rethrown, so
    /// InitAndLoadData fails with them.
    /// </summary>
    private static void CreateMetadataTable(SqliteConnection connection)
    {
        _logger?.LogDebug("Creating MetadataTable if not exists.");
        using var cmd = connection.CreateCommand();

        try
        {
            cmd.CommandText = """
                    CREATE TABLE IF NOT EXISTS MetadataTable (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Key TEXT UNIQUE,
                        IntValue INTEGER,
                        TextValue TEXT,
                        Version INTEGER DEFAULT 0
                    );
                    """;
            cmd.ExecuteNonQuery();
            EnsureVersionColumn(connection);
            _logger?.LogInformation("MetadataTable ensured to exist.");
        }
        catch (SqliteException ex)
        {
            _logger?.LogError(ex, "Error during table creation: {Message}", ex.Message);
            throw;
        }
    }

    private static void EnsureVersionColumn(SqliteConnection connection)
    {
        using var pragmaCmd = connection.CreateCommand();
        pragmaCmd.CommandText = "PRAGMA table_info(MetadataTable);";
        // The reader is disposed before ALTER TABLE runs on the same connection.
        using (var reader = pragmaCmd.ExecuteReader())
        {
            while (reader.Read())
            {
                var columnName = reader["name"]?.ToString();
                if (string.Equals(columnName, "Version", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
        }

        using var alterCmd = connection.CreateCommand();
        alterCmd.CommandText = "ALTER TABLE MetadataTable ADD COLUMN Version INTEGER DEFAULT 0;";
        alterCmd.ExecuteNonQuery();
        _logger?.LogInformation("MetadataTable migrated: Added Version column");
    }

    /**
 * Retrieves the current OS version string using Environment.OSVersion.
 * This version will be 10.0.x for Win11, but can be forced thru the manifest...
 * @see https://learn.microsoft.com/en-us/windows/win32/sysinfo/operating-system-version?redirectedfrom=MSDN
 */
    private static string GetOSVersion()
    {
        return Environment.OSVersion.VersionString;
    }

    // Metadata accessors for scan time tracking
    public static DateTime GetLastScanStartTime()
    {
        // Called without a connection, so each read opens and disposes its own. new
        // DateTime(ticks) has Kind Unspecified whatever Kind was saved, and a missing key yields
        // DateTime.MinValue.
        var (longVal, _) = GetValue("ScanStarted");
        if (longVal != null)
        {
            _logger?.LogDebug("Last scan start time found: {ScanStartTime}", new DateTime(longVal.Value));
            return new DateTime(longVal.Value);
        }
        _logger?.LogDebug("No last scan start time found, returning default value.");

        return DateTime.MinValue;
    }

    public static void SetLastScanStartTime(DateTime scanStartTime)
    {
        _logger?.LogDebug("Setting last scan start time: {ScanStartTime}", scanStartTime);
        // Stores only Ticks, so the DateTime Kind is dropped; an unchanged tick count skips the
        // write inside UpdateValue.
        UpdateValue("ScanStarted", intValue: scanStartTime.Ticks);
    }

    public static DateTime GetLastScanEndTime()
    {
        var (longVal, _) = GetValue("ScanCompleted");
        if (longVal != null)
        {
            _logger?.LogDebug("Last scan end time found: {ScanEndTime}", new DateTime(longVal.Value));
            return new DateTime(longVal.Value);
        }
        _logger?.LogDebug("No last scan end time found, returning default value.");

        return DateTime.MinValue;
    }

    public static void SetLastScanEndTime(DateTime scanEndTime)
    {
        _logger?.LogDebug("Setting last scan end time: {ScanEndTime}", scanEndTime);
        UpdateValue("ScanCompleted", intValue: scanEndTime.Ticks);
    }

    /// <summary>
    /// Same ticks scheme as the last-scan accessors under its own key, keeping the previous and
    /// latest scan end times apart.
    /// </summary>
    public static DateTime GetPrevScanEndTime()
    {
        var (longVal, _) = GetValue("PrevScanEnd");
        if (longVal != null)
        {
            _logger?.LogDebug("Previous scan end time found: {PrevScanEndTime}", new DateTime(longVal.Value));
            return new DateTime(longVal.Value);
        }
        else
        {
            _logger?.LogDebug("No previous scan end time found, returning default value.");
            return DateTime.MinValue;
        }
    }

    public static void SetPrevScanEndTime(DateTime prevScanEndTime)
    {
        _logger?.LogDebug("Setting previous scan end time: {PrevScanEndTime}", prevScanEndTime);
        UpdateValue("PrevScanEnd", intValue: prevScanEndTime.Ticks);
    }

    public static DateTime GetLastDailyScanTime()
    {
        var (longVal, _) = GetValue("LastDailyScan");
        // Unlike the other scan-time getters, logs nothing.
        return longVal != null ? new DateTime(longVal.Value) : DateTime.MinValue;
    }

    public static void SetLastDailyScanTime(DateTime scanTime)
    {
        _logger?.LogDebug("Setting last daily scan time: {ScanTime}", scanTime);
        UpdateValue("LastDailyScan", intValue: scanTime.Ticks);
    }

    /// <summary>
    /// Shared guard for every public key-based entry point: null, empty or whitespace keys throw
    /// ArgumentException before any connection is opened.
    /// </summary>
    private static void ValidateKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("Metadata key must be non-empty.", nameof(key));
        }
    }
}
