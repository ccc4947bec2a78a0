/*
 * Stores software inventory observations in a SQLite table named ScanTable and moves each row from
 * an open state to a closed state, where a closed row is one whose StateUpdatedOn is set.
 * CreateScanTable and MigrateScanTable build the table, and rebuild an older one to a
 * scope-inclusive unique key, before the other methods use it. Scanner results go through
 * UpsertScanEntry. It sends process, portable and folder observations that carry a path to a
 * path-keyed branch, and matches every other observation by name, vendor and scope with loose
 * version matching, then prunes duplicate active rows. MarkUnseenAppsAsUninstalled and
 * NormalizeInactiveOpenRows close rows. The changelog methods list closed rows, stamp them as
 * transmitted, or re-arm them. Public methods that open their own connection take the shared
 * static lock first, and the private helpers run on the caller's connection.
 */
namespace SharedLib.DataTables.Diag
{
    using Microsoft.Data.Sqlite;
    using Microsoft.Extensions.Logging;
    using SharedLib.Database;
    using SharedLib.Helpers;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Apart from _dbLock the class keeps no state. Each public data method opens a new connection
    /// through DatabaseFactory, so no connection is shared between calls.
    /// </summary>
    public static class ScanData
    {
        // Serializes reads/writes on the shared app DB.
        private static readonly object _dbLock = new();

        /// <summary>
        /// Result of ResetScanTableForHardResync, set once through init accessors. In the reset
        /// shown, DeletedStaleEntries repeats DroppedScanEntries, and the duplicate and remaining
        /// counts are set to zero because the table is recreated empty.
        /// </summary>
        public sealed class HardResyncSummary
        {
            /// <summary>
            /// Number of rows counted just before the table was dropped, or zero when the count
            /// failed because the table was missing.
            /// </summary>
            public int DroppedScanEntries { get; init; }
            public int ClearedInFlightSignals { get; init; }
            public int DeletedStaleEntries { get; init; }
            public int DeletedDuplicateEntries { get; init; }
            public int RemainingInstalledEntries { get; init; }
        }

        /// <summary>
        /// Fallback patterns tried only after DateTimeText.TryParseUtc rejects a value. They cover
        /// ISO-like text with colon or dot time separators, with or without fractional seconds, and
        /// with a Z suffix, an offset, or no zone at all. The last three dot-separated forms have
        /// no zone and are read as UTC because of AssumeUniversal. The FFFFFFF fraction allows up
        /// to seven digits with trailing zeros left out, while fff demands exactly three digits.
        /// </summary>
        private static readonly string[] LegacyScanTimestampFormats =
        {
        "yyyy-MM-dd'T'HH':'mm':'ss'.'FFFFFFF'Z'",
        "yyyy-MM-dd'T'HH':'mm':'ss'.'fff'Z'",
        "yyyy-MM-dd'T'HH':'mm':'ss'Z'",
        "yyyy-MM-dd'T'HH':'mm':'ss'.'FFFFFFFK",
        "yyyy-MM-dd'T'HH':'mm':'ss'.'fffK",
        "yyyy-MM-dd'T'HH':'mm':'ssK",
        "yyyy-MM-dd'T'HH'.'mm'.'ss'.'FFFFFFF'Z'",
        "yyyy-MM-dd'T'HH'.'mm'.'ss'.'fff'Z'",
        "yyyy-MM-dd'T'HH'.'mm'.'ss'Z'",
        "yyyy-MM-dd'T'HH'.'mm'.'ss'.'FFFFFFFK",
        "yyyy-MM-dd'T'HH'.'mm'.'ss'.'fffK",
        "yyyy-MM-dd'T'HH'.'mm'.'ssK",
        "yyyy-MM-dd'T'HH'.'mm'.'ss'.'FFFFFFF",
        "yyyy-MM-dd'T'HH'.'mm'.'ss'.'fff",
        "yyyy-MM-dd'T'HH'.'mm'.'ss"
    };

        // Column definitions for schema migration
        private static readonly DatabaseMigration.ColumnDefinition[] ScanTableSchema = new[]
        {
        new DatabaseMigration.ColumnDefinition("Id", "INTEGER PRIMARY KEY AUTOINCREMENT"),
        new DatabaseMigration.ColumnDefinition("AppName", "TEXT NOT NULL"),
        new DatabaseMigration.ColumnDefinition("AppVendor", "TEXT NOT NULL"),
        new DatabaseMigration.ColumnDefinition("AppVersion", "TEXT NOT NULL"),
        new DatabaseMigration.ColumnDefinition("FirstSeen", "TEXT NOT NULL"),
        new DatabaseMigration.ColumnDefinition("InstalledOn", "TEXT"),
        new DatabaseMigration.ColumnDefinition("LastSeen", "TEXT NOT NULL"),
        new DatabaseMigration.ColumnDefinition("MatchType", "INTEGER NOT NULL"),
        new DatabaseMigration.ColumnDefinition("FirstDetectedOn", "TEXT"),
        new DatabaseMigration.ColumnDefinition("IsInstalled", "INTEGER DEFAULT 1"),
        new DatabaseMigration.ColumnDefinition("StateUpdatedOn", "TEXT"),
        new DatabaseMigration.ColumnDefinition("UninstallCommand", "TEXT"),
        new DatabaseMigration.ColumnDefinition("ExploitProbability", "REAL"),
        new DatabaseMigration.ColumnDefinition("AppStatus", "TEXT DEFAULT 'installed'"),
        new DatabaseMigration.ColumnDefinition("NextVersion", "TEXT"),
        new DatabaseMigration.ColumnDefinition("RemediatedOn", "TEXT"),
        new DatabaseMigration.ColumnDefinition("Path", "TEXT"),
        new DatabaseMigration.ColumnDefinition("AppSource", "TEXT"),
        new DatabaseMigration.ColumnDefinition("ChangelogTransmittedOn", "TEXT"),
        // Local user/machine inventory split.
        new DatabaseMigration.ColumnDefinition("Scope", "TEXT NOT NULL DEFAULT 'm'"),
        new DatabaseMigration.ColumnDefinition("PrincipalSid", "TEXT"),
        new DatabaseMigration.ColumnDefinition("PrincipalName", "TEXT")
    };

        /// <summary>
        /// Selected ScanEntry timestamp fields for queries and reconciliation workflows.
        /// </summary>
        [Flags]
        public enum ScanEntryTimestampFields
        {
            /// <summary>
            /// With None, ReadScanEntry still parses FirstSeen and LastSeen, which it always reads,
            /// but leaves all five optional timestamps null.
            /// </summary>
            None = 0,
            StateUpdatedOn = 1 << 0,
            FirstDetectedOn = 1 << 1,
            RemediatedOn = 1 << 2,
            ChangelogTransmittedOn = 1 << 3,
            InstalledOn = 1 << 4,
            /// <summary>
            /// Preset combinations. AppStatusReconciliation reads the two closing timestamps.
            /// Telemetry adds InstalledOn and is the preset GetEntriesPendingChangelogTransmission
            /// passes. ReadScanEntry returns null for any flag that is not requested, even when the
            /// column holds a value, so a caller must request every timestamp it reads.
            /// </summary>
            AppStatusReconciliation = StateUpdatedOn | RemediatedOn,
            Telemetry = StateUpdatedOn | RemediatedOn | InstalledOn,
            All = StateUpdatedOn | FirstDetectedOn | RemediatedOn | ChangelogTransmittedOn | InstalledOn
        }

        /// <summary>
        /// Defines an open, active row: StateUpdatedOn is NULL, IsInstalled is 1, and AppStatus is
        /// blank or none of the five inactive statuses, compared trimmed and case-insensitively.
        /// NormalizeInactiveOpenRows spells out the same five statuses to close open rows. Keep
        /// both lists in step, or a row could be inactive for one query and active for the other.
        /// </summary>
        private const string ActiveInstalledWhereClause =
            "StateUpdatedOn IS NULL AND IsInstalled = 1 " +
            "AND (AppStatus IS NULL OR TRIM(AppStatus) = '' " +
            "OR LOWER(TRIM(AppStatus)) NOT IN ('uninstalled','updated','cloud-reconciled-uninstall','hardresync-pending','hardresync-uninstalled'))";

        /// <summary>
        /// The column order fixes the ordinals ReadScanEntry reads by position: 0 is Id, 7 is
        /// StateUpdatedOn, 18 is InstalledOn and 19 to 21 are the scope columns. This order differs
        /// from the table's own column order. Inserting or moving a column here shifts every later
        /// ordinal in ReadScanEntry.
        /// </summary>
        private const string ScanEntrySelectColumns =
            "Id, AppName, AppVendor, AppVersion, FirstSeen, LastSeen, MatchType, StateUpdatedOn, FirstDetectedOn, " +
            "IsInstalled, UninstallCommand, ExploitProbability, AppStatus, NextVersion, RemediatedOn, Path, AppSource, ChangelogTransmittedOn, " +
            "InstalledOn, Scope, PrincipalSid, PrincipalName";

        /// <summary>
        /// Turns stored timestamp text into a UTC DateTime in three stages: the shared
        /// DateTimeText.TryParseUtc parser, then the legacy pattern list through DateTimeOffset,
        /// then the same list through DateTime. Null, empty or whitespace input returns false and
        /// leaves timestampUtc at default. The value is trimmed first, so padded text from older
        /// writers still parses.
        /// </summary>
        public static bool TryParseScanTimestamp(string value, out DateTime timestampUtc)
        {
            timestampUtc = default;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var trimmed = value.Trim();
            if (DateTimeText.TryParseUtc(trimmed, out timestampUtc))
            {
                return true;
            }

            // AssumeUniversal reads zone-less text as UTC, and AdjustToUniversal converts a value
            // that carries an offset. For example, a time of 10:00 with a +02:00 suffix comes out
            // as 08:00 UTC through UtcDateTime.
            if (DateTimeOffset.TryParseExact(
                    trimmed,
                    LegacyScanTimestampFormats,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var legacyValue))
            {
                timestampUtc = legacyValue.UtcDateTime;
                return true;
            }

            // Second attempt over the same patterns with DateTime. SpecifyKind stamps the result
            // as Utc without shifting the clock value, so callers can rely on Kind being Utc.
            if (DateTime.TryParseExact(
                    trimmed,
                    LegacyScanTimestampFormats,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var parsed))
            {
                timestampUtc = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Every timestamp written to ScanTable goes through this method. The SQL range filters in
        /// this class compare the stored text, for example LastSeen &gt;= $lastSeenSince and
        /// StateUpdatedOn &gt;= $cutoff, so they order correctly only as long as
        /// DateTimeText.FormatUtc produces text that sorts in time order.
        /// </summary>
        public static string FormatScanTimestamp(DateTime value)
        {
            return DateTimeText.FormatUtc(value);
        }

        /// <summary>
        /// Creates the ScanTable if it does not already exist.
        /// </summary>
        public static void CreateScanTable(SqliteConnection connection, ILogger logger = null)
        {
            using var command = connection.CreateCommand();
            // IF NOT EXISTS leaves an existing table's definition untouched, which is why
            // MigrateScanTable runs afterwards to add columns and to rebuild a legacy key. SQLite
            // treats NULLs in a UNIQUE constraint as distinct. Because open rows have a NULL
            // StateUpdatedOn, several open rows with the same identity can therefore coexist,
            // which is why ReconcileInstalledRows prunes duplicates.
            command.CommandText = @"
                CREATE TABLE IF NOT EXISTS ScanTable (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    AppName TEXT NOT NULL,
                    AppVendor TEXT NOT NULL,
                    AppVersion TEXT NOT NULL,
                    FirstSeen TEXT NOT NULL,
                    InstalledOn TEXT,
                    LastSeen TEXT NOT NULL,
                    MatchType INTEGER NOT NULL,
                    FirstDetectedOn TEXT,
                    IsInstalled INTEGER DEFAULT 1,
                    StateUpdatedOn TEXT,
                    UninstallCommand TEXT,
                    ExploitProbability REAL,
                    AppStatus TEXT DEFAULT 'installed',
                    NextVersion TEXT,
                    RemediatedOn TEXT,
                    Path TEXT,
                    AppSource TEXT,
                    ChangelogTransmittedOn TEXT,
                    Scope TEXT NOT NULL DEFAULT 'm',
                    PrincipalSid TEXT,
                    PrincipalName TEXT,
                    UNIQUE(Scope, AppName, AppVendor, AppVersion, StateUpdatedOn)
                );";
            command.ExecuteNonQuery();

            // Helps active-row lookups remain stable as historical rows accumulate.
            using (var indexCommand = connection.CreateCommand())
            {
                // Matches the index built in CreateScanTableInternal, so a rebuilt table and a
                // freshly created one end up with the same index.
                indexCommand.CommandText = @"
                CREATE INDEX IF NOT EXISTS IX_ScanTable_ActiveIdentity
                ON ScanTable(Scope, AppName, AppVendor, IsInstalled, StateUpdatedOn, LastSeen);";
                indexCommand.ExecuteNonQuery();
            }

            if (logger != null)
            {
                logger.LogInformation("ScanTable created or already exists.");
            }
        }
        /// <summary>
        /// Migrates ScanTable to match the current schema by adding missing columns.
        /// Safe to call on every startup - additive only, no data loss.
        /// </summary>
        public static void MigrateScanTable(SqliteConnection connection, ILogger logger = null)
        {
            // Missing columns are added before the uniqueness check. The copy in
            // EnsureScanTableScopeIdentity selects Scope, PrincipalSid and PrincipalName from the
            // old table, so those columns must already exist when a very old table is rebuilt.
            DatabaseMigration.MigrateTable(connection, "ScanTable", ScanTableSchema, logger);
            EnsureScanTableScopeIdentity(connection, logger);
        }

        /// <summary>
        /// Upgrades legacy installs whose ScanTable uniqueness constraint pre-dates the scope columns
        /// (<c>UNIQUE(AppName, AppVendor, AppVersion, StateUpdatedOn)</c>).
        /// Without <c>Scope</c> in the unique identity, user and machine rows compete for the same
        /// constraint key. Detection is purely structural (inspect the current CREATE TABLE text)
        /// so it is safe to call every startup.
        /// The rebuild runs inside a single transaction that renames the old table to a scratch
        /// name, recreates it via <see cref="CreateScanTableInternal"/> (which already encodes
        /// the scope-aware unique key), and copies rows across with an explicit column list.
        /// </summary>
        internal static void EnsureScanTableScopeIdentity(SqliteConnection connection, ILogger logger = null)
        {
            string? currentSql;
            using (var sqlCommand = connection.CreateCommand())
            {
                // sqlite_master keeps the CREATE TABLE text as it was stored, so the check sees
                // the constraint exactly as whichever schema created the table wrote it.
                sqlCommand.CommandText = "SELECT sql FROM sqlite_master WHERE type = 'table' AND name = 'ScanTable';";
                currentSql = sqlCommand.ExecuteScalar() as string;
            }

            if (string.IsNullOrWhiteSpace(currentSql))
            {
                // No table yet - CreateScanTable will produce the scope-aware unique key from scratch.
                return;
            }

            // Normalize whitespace so constraint detection is resilient to line wraps between tokens.
            var normalizedSql = Regex.Replace(currentSql, @"\s+", " ");
            // Both spellings are checked because collapsing whitespace turns a line break after
            // the parenthesis into a single space instead of removing it. A UNIQUE clause that
            // starts with any other column, such as the legacy AppName-first key, falls through to
            // the rebuild.
            if (normalizedSql.IndexOf("UNIQUE( Scope,", StringComparison.OrdinalIgnoreCase) >= 0 ||
                normalizedSql.IndexOf("UNIQUE(Scope,", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Already scope-inclusive - nothing to do.
                return;
            }

            if (logger != null)
            {
                logger.LogInformation(
                    "[ScanData] Rebuilding ScanTable to adopt scope-inclusive UNIQUE identity (legacy machine-only constraint detected).");
            }

            // Microsoft.Data.Sqlite allows one transaction per connection at a time, so this
            // method must not be called while the caller holds an open transaction on the same
            // connection.
            using var transaction = connection.BeginTransaction();
            try
            {
                using (var renameCommand = connection.CreateCommand())
                {
                    // Microsoft.Data.Sqlite requires every command on a connection with a pending
                    // transaction to be enlisted in it; a command left unenlisted would throw
                    // here.
                    renameCommand.Transaction = transaction;
                    // Renaming instead of copying into a new table keeps the original rows intact
                    // until the final DROP. SQLite applies DDL inside the transaction, so a
                    // rollback also undoes the rename.
                    renameCommand.CommandText = "ALTER TABLE ScanTable RENAME TO ScanTable_legacy;";
                    renameCommand.ExecuteNonQuery();
                }

                // Because the old table has just been renamed away, IF NOT EXISTS in the internal
                // create always builds a new table here.
                CreateScanTableInternal(connection, transaction, logger);

                using (var copyCommand = connection.CreateCommand())
                {
                    copyCommand.Transaction = transaction;
                    // Ids are copied explicitly, so rows keep the Id values callers already hold,
                    // for example ones passed to UpdateScanEntryAppStatus. A blank or NULL Scope
                    // becomes 'm' so every legacy row satisfies the NOT NULL Scope column. Adding
                    // Scope to the old key only loosens uniqueness, so rows that were unique
                    // before cannot collide in the new table.
                    copyCommand.CommandText = @"
                        INSERT INTO ScanTable
                            (Id, AppName, AppVendor, AppVersion, FirstSeen, InstalledOn, LastSeen, MatchType,
                             FirstDetectedOn, IsInstalled, StateUpdatedOn, UninstallCommand, ExploitProbability,
                             AppStatus, NextVersion, RemediatedOn, Path, AppSource, ChangelogTransmittedOn,
                             Scope, PrincipalSid, PrincipalName)
                        SELECT
                             Id, AppName, AppVendor, AppVersion, FirstSeen, InstalledOn, LastSeen, MatchType,
                             FirstDetectedOn, IsInstalled, StateUpdatedOn, UninstallCommand, ExploitProbability,
                             AppStatus, NextVersion, RemediatedOn, Path, AppSource, ChangelogTransmittedOn,
                             COALESCE(NULLIF(TRIM(Scope), ''), 'm'), PrincipalSid, PrincipalName
                        FROM ScanTable_legacy;";
                    copyCommand.ExecuteNonQuery();
                }

                using (var dropCommand = connection.CreateCommand())
                {
                    dropCommand.Transaction = transaction;
                    // The drop comes last, after the copy has succeeded, and it is still inside
                    // the transaction.
                    dropCommand.CommandText = "DROP TABLE ScanTable_legacy;";
                    dropCommand.ExecuteNonQuery();
                }

                transaction.Commit();

                if (logger != null)
                {
                    logger.LogInformation("[ScanData] ScanTable scope-identity rebuild completed.");
                }
            }
            catch (Exception ex)
            {
                // The rollback reverts the rename, create and copy together, so ScanTable comes
                // back under its own name with its original rows and definition.
                transaction.Rollback();
                // Never swallow: a half-rebuilt schema is a hard failure.
                if (logger != null)
                {
                    logger.LogError(ex, "[ScanData] ScanTable scope-identity rebuild failed; legacy table preserved.");
                }
                throw;
            }
        }

        /// <summary>
        /// Creates the ScanTable within the supplied transaction using the modern
        /// scope-inclusive unique key. Used by the legacy-rebuild path in
        /// <see cref="EnsureScanTableScopeIdentity"/>.
        /// </summary>
        private static void CreateScanTableInternal(
            SqliteConnection connection,
            SqliteTransaction transaction,
            ILogger logger)
        {
            using (var create = connection.CreateCommand())
            {
                // Same DDL as CreateScanTable, but enlisted in the caller's transaction so it can
                // run in the middle of the rebuild.
                create.Transaction = transaction;
                create.CommandText = @"
                    CREATE TABLE IF NOT EXISTS ScanTable (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        AppName TEXT NOT NULL,
                        AppVendor TEXT NOT NULL,
                        AppVersion TEXT NOT NULL,
                        FirstSeen TEXT NOT NULL,
                        InstalledOn TEXT,
                        LastSeen TEXT NOT NULL,
                        MatchType INTEGER NOT NULL,
                        FirstDetectedOn TEXT,
                        IsInstalled INTEGER DEFAULT 1,
                        StateUpdatedOn TEXT,
                        UninstallCommand TEXT,
                        ExploitProbability REAL,
                        AppStatus TEXT DEFAULT 'installed',
                        NextVersion TEXT,
                        RemediatedOn TEXT,
                        Path TEXT,
                        AppSource TEXT,
                        ChangelogTransmittedOn TEXT,
                        Scope TEXT NOT NULL DEFAULT 'm',
                        PrincipalSid TEXT,
                        PrincipalName TEXT,
                        UNIQUE(Scope, AppName, AppVendor, AppVersion, StateUpdatedOn)
                    );";
                create.ExecuteNonQuery();
            }

            using var idx = connection.CreateCommand();
            idx.Transaction = transaction;
            idx.CommandText = @"
                    CREATE INDEX IF NOT EXISTS IX_ScanTable_ActiveIdentity
                    ON ScanTable(Scope, AppName, AppVendor, IsInstalled, StateUpdatedOn, LastSeen);";
            idx.ExecuteNonQuery();
        }

        /// <summary>
        /// Inserts or updates a scan entry in the ScanTable for an installed app.
        /// Records Installed On (actual install timestamp), First Detected On for vulnerabilities, and Last Seen on every scan.
        /// </summary>
        /// <returns>The Id of the inserted or updated row.</returns>
        public static int UpsertScanEntry(string appName, string appVendor, string appVersion, ScanMatchType matchType, bool isInstalled = false, string uninstallCommand = null, string path = null, string appSource = null, DateTime? installedOn = null, ILogger logger = null, string scope = "m", string principalSid = null, string principalName = null)
        {
            // Normalized once before the lock, so the lookup, the insert and
            // ReconcileInstalledRows all compare against the same scope text.
            scope = Common.Inventory.InventoryScope.NormalizeOrMachine(scope);

            // The lock is taken before the connection opens and is released only after the
            // connection is disposed. This keeps the lookup, insert or update, and prune sequence
            // from interleaving with another writer in this process.
            lock (_dbLock)
            using (var connection = DatabaseFactory.CreateApplicationConnection())
            {
                try
                {
                    // Routing rule: a process, portable or folder source with a non-blank path
                    // goes to the path-keyed branch. Such a source without a path falls through to
                    // the general lookup below, which considers only rows from other sources.
                    if (IsPortableProcessSource(appSource) && !string.IsNullOrWhiteSpace(path))
                    {
                        return UpsertProcessObservation(connection, appName, appVendor, appVersion, matchType, path, appSource, logger, scope, principalSid, principalName);
                    }

                    // Defaults used when no row matches. existingFirstSeen is used only as the
                    // COALESCE fallback in the update and in the log message.
                    int? existingId = null;
                    ScanMatchType existingMatchType = ScanMatchType.None;
                    DateTime existingFirstSeen = DateTime.UtcNow;

                    // Lookup by every non-process source rather than Source first:
                    // registry and WMI can both report the same install and must share identity.
                    using (var lookup = connection.CreateCommand())
                    {
                        // Open rows come first. Within them, registry, store and system rows rank
                        // ahead of other sources, then the oldest FirstSeen and lowest Id win.
                        // Closed rows follow, newest StateUpdatedOn first. For example, an open
                        // registry row with Id 12 beats an open row with a NULL source and Id 5,
                        // even though Id 5 is older. Name and vendor are compared with SQL =, so
                        // case must match exactly.
                        lookup.CommandText = @"
                            SELECT Id, MatchType, FirstSeen, AppVersion, StateUpdatedOn, InstalledOn
                            FROM ScanTable
                            WHERE AppName = $name
                              AND AppVendor = $vendor
                              AND Scope = $scope
                              AND LOWER(TRIM(COALESCE(AppSource, ''))) NOT IN ('process','portable','folder')
                            ORDER BY
                                CASE WHEN StateUpdatedOn IS NULL THEN 0 ELSE 1 END,
                                CASE LOWER(COALESCE(AppSource, ''))
                                    WHEN 'registry' THEN 0
                                    WHEN 'store' THEN 0
                                    WHEN 'system' THEN 0
                                    WHEN 'process' THEN 1
                                    ELSE 2
                                END,
                                CASE WHEN StateUpdatedOn IS NULL THEN FirstSeen END ASC,
                                CASE WHEN StateUpdatedOn IS NULL THEN Id END ASC,
                                CASE WHEN StateUpdatedOn IS NOT NULL THEN StateUpdatedOn END DESC,
                                CASE WHEN StateUpdatedOn IS NOT NULL THEN FirstSeen END DESC,
                                CASE WHEN StateUpdatedOn IS NOT NULL THEN Id END DESC;";
                        lookup.Parameters.AddWithValue("$name", appName);
                        lookup.Parameters.AddWithValue("$vendor", appVendor);
                        lookup.Parameters.AddWithValue("$scope", scope);

                        // Version matching also accepts a shorter leading version reported by
                        // another source for the same application.
                        using var reader = lookup.ExecuteReader();
                        // The first row in this order that passes both filters is used. Since
                        // closed rows sort last, a matching open row is always preferred, and a
                        // closed row is reused and reopened only when no open row matches.
                        while (reader.Read())
                        {
                            var candidateId = reader.GetInt32(0);
                            // A NULL version reads as empty, and an empty candidate matches only a
                            // reported version that is itself blank.
                            var candidateVersion = reader.IsDBNull(3) ? string.Empty : reader.GetString(3);
                            // Loose matching, for example: a stored 10.2 is accepted for a
                            // reported 10.2.1, so the row is updated instead of a new one being
                            // inserted.
                            if (!VersionsMatchForInventory(candidateVersion, appVersion))
                            {
                                continue;
                            }
                            // An unreadable InstalledOn falls back to null here, and
                            // InstalledOnMatchesForRevival treats null as a match.
                            var candidateInstalledOn = ReadOptionalScanTimestamp(reader, 5, candidateId, "InstalledOn", null, logger);
                            // When both sides carry an install time and the times differ, the
                            // candidate is skipped. A reinstall reporting a new install time
                            // therefore gets its own row instead of reviving the older one.
                            if (!InstalledOnMatchesForRevival(candidateInstalledOn, installedOn))
                            {
                                continue;
                            }

                            var existingVersion = candidateId;
                            existingId = existingVersion;
                            existingMatchType = (ScanMatchType)reader.GetInt32(1);
                            // A NULL or unreadable FirstSeen falls back to now with a warning. The
                            // update writes FirstSeen only through COALESCE, so this fallback is
                            // stored only when the column really is NULL.
                            existingFirstSeen = ReadRequiredScanTimestamp(
                                reader,
                                2,
                                existingVersion,
                                "FirstSeen",
                                DateTime.UtcNow,
                                logger);
                            break;
                        }
                    }

                    // One timestamp is taken for the whole call, so a new row's FirstSeen,
                    // LastSeen and FirstDetectedOn are identical, and an update's LastSeen equals
                    // its FirstDetectedOn when a match reopens.
                    var nowIso = FormatScanTimestamp(DateTime.UtcNow);

                    if (existingId == null)
                    {
                        // New rows are always open, with StateUpdatedOn NULL. A not-installed
                        // observation is still inserted open, with IsInstalled 0 and AppStatus
                        // 'uninstalled'. Such a row fails ActiveInstalledWhereClause, and
                        // NormalizeInactiveOpenRows later closes it.
                        const string insert = @"
                            INSERT INTO ScanTable (AppName, AppVendor, AppVersion, FirstSeen, InstalledOn, LastSeen, MatchType, StateUpdatedOn, FirstDetectedOn, IsInstalled, AppStatus, UninstallCommand, Path, AppSource, Scope, PrincipalSid, PrincipalName)
                            VALUES ($name, $vendor, $version, $now, $installedOn, $now, $matchType, NULL, $vulnDetectedOn, $isInstalled, $appStatus, $uninstallCommand, $path, $appSource, $scope, $principalSid, $principalName);";

                        using var command = connection.CreateCommand();
                        command.CommandText = insert;
                        command.Parameters.AddWithValue("$name", appName);
                        command.Parameters.AddWithValue("$vendor", appVendor);
                        command.Parameters.AddWithValue("$version", appVersion);
                        command.Parameters.AddWithValue("$now", nowIso);
                        command.Parameters.AddWithValue("$installedOn", installedOn.HasValue ? FormatScanTimestamp(installedOn.Value) : DBNull.Value);
                        command.Parameters.AddWithValue("$matchType", (int)matchType);
                        // FirstDetectedOn is set only when the row starts with a vulnerability
                        // match, meaning MatchType is not None.
                        command.Parameters.AddWithValue("$vulnDetectedOn", matchType != ScanMatchType.None ? nowIso : DBNull.Value);
                        command.Parameters.AddWithValue("$isInstalled", isInstalled ? 1 : 0);
                        command.Parameters.AddWithValue("$appStatus", isInstalled ? "installed" : "uninstalled");
                        command.Parameters.AddWithValue("$uninstallCommand", (object)uninstallCommand ?? DBNull.Value);
                        command.Parameters.AddWithValue("$path", (object)path ?? DBNull.Value);
                        command.Parameters.AddWithValue("$appSource", (object)appSource ?? DBNull.Value);
                        command.Parameters.AddWithValue("$scope", scope);
                        command.Parameters.AddWithValue("$principalSid", (object)principalSid ?? DBNull.Value);
                        command.Parameters.AddWithValue("$principalName", (object)principalName ?? DBNull.Value);
                        command.ExecuteNonQuery();

                        using var getIdCmd = connection.CreateCommand();
                        getIdCmd.CommandText = "SELECT last_insert_rowid();";
                        // last_insert_rowid is tracked per connection. This connection belongs to
                        // this call alone and is used under the lock, so the value is the Id of
                        // the insert just above.
                        var newId = Convert.ToInt32(getIdCmd.ExecuteScalar());
                        // Only installed observations prune duplicate rows. The new Id is passed
                        // so that this row is the one kept.
                        if (isInstalled)
                        {
                            ReconcileInstalledRows(connection, newId, appName, appVendor, appVersion, nowIso, scope, logger);
                        }

                        if (logger != null)
                        {
                            logger.LogInformation(
                                "Inserted new ScanEntry: {AppName} {AppVendor} {AppVersion} (Id={Id}, FirstSeen={FirstSeen}, LastSeen={LastSeen})",
                                appName, appVendor, appVersion, newId, nowIso, nowIso);
                        }

                        return newId;
                    }
                    else
                    {
                        // Vulnerability transitions: None to any match restarts FirstDetectedOn at
                        // now, a match to None clears it, and match to match or None to None
                        // leaves it alone. For example, a stored None with a reported non-None
                        // match sets reopenedVulnerability, and FirstDetectedOn becomes nowIso.
                        var reopenedVulnerability = existingMatchType == ScanMatchType.None && matchType != ScanMatchType.None;
                        var cleanedVulnerability = existingMatchType != ScanMatchType.None && matchType == ScanMatchType.None;
                        // FirstSeen is only backfilled when it is NULL. LastSeen and MatchType are
                        // always overwritten with this scan's values.
                        var sql = @"UPDATE ScanTable SET FirstSeen = COALESCE(FirstSeen, $firstSeenFallback), LastSeen = $now, MatchType = $matchType";
                        if (isInstalled)
                        {
                            // An installed observation fully reopens the row by clearing every
                            // closing field, so a closed row that matched the lookup becomes
                            // active again.
                            sql += ", IsInstalled = 1, StateUpdatedOn = NULL, AppStatus = 'installed', NextVersion = NULL, RemediatedOn = NULL";
                            if (installedOn.HasValue)
                            {
                                // A stored InstalledOn is kept; the reported value only fills a
                                // NULL.
                                sql += ", InstalledOn = COALESCE(InstalledOn, $installedOn)";
                            }
                            // A null or empty uninstall command leaves any stored command in
                            // place.
                            if (!string.IsNullOrEmpty(uninstallCommand))
                            {
                                sql += ", UninstallCommand = $uninstallCommand";
                            }
                            if (path != null)
                            {
                                sql += ", Path = $path";
                            }
                            if (appSource != null)
                            {
                                sql += ", AppSource = $appSource";
                            }
                        }
                        else
                        {
                            // Don't revive a previously-uninstalled entry just because the scanner didn't
                            // re-detect it as installed on this particular run. Update LastSeen to track the
                            // scan time and keep the IsInstalled flag as set by the command-level logic.
                            sql += ", AppStatus = CASE WHEN IsInstalled = 0 THEN 'uninstalled' ELSE AppStatus END";
                            // Here path and source only fill NULL columns, unlike the installed
                            // branch, which overwrites them.
                            if (path != null)
                            {
                                sql += ", Path = COALESCE(Path, $path)";
                            }
                            if (appSource != null)
                            {
                                sql += ", AppSource = COALESCE(AppSource, $appSource)";
                            }
                        }
                        if (reopenedVulnerability)
                        {
                            sql += ", FirstDetectedOn = $vulnDetectedOn";
                        }
                        else if (cleanedVulnerability)
                        {
                            sql += ", FirstDetectedOn = NULL";
                        }
                        sql += " WHERE Id = $id;";

                        using var command = connection.CreateCommand();
                        command.CommandText = sql;
                        command.Parameters.AddWithValue("$now", nowIso);
                        command.Parameters.AddWithValue("$firstSeenFallback", FormatScanTimestamp(existingFirstSeen));
                        command.Parameters.AddWithValue("$matchType", (int)matchType);
                        command.Parameters.AddWithValue("$id", existingId);
                        // Each conditional parameter mirrors the condition that appended its SET
                        // fragment. A fragment added without its parameter makes ExecuteNonQuery
                        // throw for a missing parameter value, so change both places together.
                        if (isInstalled && !string.IsNullOrEmpty(uninstallCommand))
                        {
                            command.Parameters.AddWithValue("$uninstallCommand", uninstallCommand);
                        }
                        if (isInstalled && installedOn.HasValue)
                        {
                            command.Parameters.AddWithValue("$installedOn", FormatScanTimestamp(installedOn.Value));
                        }
                        if (path != null)
                        {
                            command.Parameters.AddWithValue("$path", path);
                        }
                        if (appSource != null)
                        {
                            command.Parameters.AddWithValue("$appSource", appSource);
                        }
                        if (reopenedVulnerability)
                        {
                            command.Parameters.AddWithValue("$vulnDetectedOn", nowIso);
                        }
                        command.ExecuteNonQuery();

                        // Pruning runs after the update, so the row that is kept already holds
                        // this scan's state.
                        if (isInstalled)
                        {
                            ReconcileInstalledRows(connection, existingId.Value, appName, appVendor, appVersion, nowIso, scope, logger);
                        }

                        if (logger != null)
                        {
                            logger.LogInformation(
                                "Updated ScanEntry: {AppName} {AppVendor} {AppVersion} (Id={Id}, FirstSeen={FirstSeen}, LastSeen={LastSeen})",
                                appName, appVendor, appVersion, existingId, FormatScanTimestamp(existingFirstSeen), nowIso);
                        }

                        return existingId.Value;
                    }
                }
                catch (Exception ex)
                {
                    if (logger != null)
                    {
                        logger.LogError(ex, "Error in UpsertScanEntry for {AppName} {AppVendor} {AppVersion}", appName, appVendor, appVersion);
                    }
                    // Rethrown after logging. The lock and the connection are still released by
                    // the enclosing lock and using blocks.
                    throw;
                }
            }
        }

        /// <summary>
        /// Scope-aware convenience wrapper around <see cref="UpsertScanEntry"/>. Callers performing
        /// user-scope reconciliation can supply the attributed user's SID and optional display name so
        /// the row ties to the matching per-user installed row instead of colliding with a
        /// machine-wide entry sharing the same Name+Vendor+Version.
        /// </summary>
        public static int UpsertScopedScanEntry(
            string scope,
            string? principalSid,
            string? principalName,
            string appName,
            string appVendor,
            string appVersion,
            ScanMatchType matchType,
            bool isInstalled = true,
            string? path = null,
            string? appSource = null,
            DateTime? installedOn = null,
            ILogger? logger = null)
        {
            // Scope is normalized again inside UpsertScanEntry, which does no harm. Unlike
            // UpsertScanEntry, isInstalled defaults to true here. uninstallCommand is always
            // passed as null, so this path never writes UninstallCommand.
            scope = Common.Inventory.InventoryScope.NormalizeOrMachine(scope);
            return UpsertScanEntry(
                appName: appName,
                appVendor: appVendor,
                appVersion: appVersion,
                matchType: matchType,
                isInstalled: isInstalled,
                uninstallCommand: null,
                path: path,
                appSource: appSource,
                installedOn: installedOn,
                logger: logger,
                scope: scope,
                principalSid: principalSid,
                principalName: principalName);
        }

        /// <summary>
        /// Updates the AppStatus of a ScanEntry (e.g., from "installed" to "uninstalled" or "updated").
        /// Optionally sets StateUpdatedOn when the entry is closed out (uninstalled/updated),
        /// marking the changelog as due.
        /// </summary>
        public static void UpdateScanEntryAppStatus(
            int entryId,
            string appStatus,
            string nextVersion = null,
            DateTime? remediatedOn = null,
            DateTime? stateUpdatedOn = null,
            ILogger logger = null)
        {
            lock (_dbLock)
            using (var connection = DatabaseFactory.CreateApplicationConnection())
            {
                try
                {
                    using var command = connection.CreateCommand();

                    // NextVersion and RemediatedOn are always overwritten, so leaving either
                    // argument out clears any stored value to NULL.
                    var sql = "UPDATE ScanTable SET AppStatus = $appStatus, NextVersion = $nextVersion, RemediatedOn = $remediatedOn";
                    if (stateUpdatedOn.HasValue)
                    {
                        // With a state time the row is closed: IsInstalled becomes 0, and
                        // ChangelogTransmittedOn is cleared so
                        // GetEntriesPendingChangelogTransmission lists the row. Without one, only
                        // the status fields change and the row stays open. If the new status is
                        // one of the inactive ones, ActiveInstalledWhereClause already excludes
                        // the row and NormalizeInactiveOpenRows closes it later.
                        sql += ", StateUpdatedOn = $stateUpdatedOn, IsInstalled = 0, ChangelogTransmittedOn = NULL";
                    }
                    sql += " WHERE Id = $id;";

                    command.CommandText = sql;

                    command.Parameters.AddWithValue("$appStatus", appStatus);
                    command.Parameters.AddWithValue("$nextVersion", (object)nextVersion ?? DBNull.Value);
                    command.Parameters.AddWithValue("$remediatedOn", remediatedOn.HasValue ? FormatScanTimestamp(remediatedOn.Value) : (object)DBNull.Value);

                    if (stateUpdatedOn.HasValue)
                    {
                        command.Parameters.AddWithValue("$stateUpdatedOn", FormatScanTimestamp(stateUpdatedOn.Value));
                    }

                    command.Parameters.AddWithValue("$id", entryId);
                    // An Id that matches no row updates nothing and raises no error.
                    command.ExecuteNonQuery();

                    if (logger != null)
                    {
                        logger.LogDebug(
                            "Updated ScanEntry Id={Id}: AppStatus={AppStatus}, NextVersion={NextVersion}, RemediatedOn={RemediatedOn}, StateUpdatedOn={StateUpdatedOn}",
                            entryId, appStatus, nextVersion, remediatedOn, stateUpdatedOn);
                    }
                }
                catch (Exception ex)
                {
                    if (logger != null)
                    {
                        logger.LogError(ex, "Error updating AppStatus for ScanEntry Id={Id}", entryId);
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Queries ScanEntries based on specified criteria.
        /// </summary>
        public static List<ScanEntry> QueryScanEntries(
            string appName = null,
            string appVendor = null,
            string appVersion = null,
            DateTime? lastSeenSince = null,
            DateTime? lastSeenBefore = null,
            DateTime? stateUpdatedOnSince = null,
            DateTime? stateUpdatedOnBefore = null,
            bool? isUninstalled = null,
            int? appId = null,
            ScanEntryTimestampFields timestampFields = ScanEntryTimestampFields.None,
            ILogger logger = null)
        {
            lock (_dbLock)
            using (var connection = DatabaseFactory.CreateApplicationConnection())
            {
                using var command = connection.CreateCommand();
                // Each supplied filter adds one condition and its parameter, all joined with AND.
                // With no filter at all, every row in the table is returned.
                var conditions = new List<string>();

                if (appId.HasValue)
                {
                    conditions.Add("Id = $appId");
                    command.Parameters.AddWithValue("$appId", appId.Value);
                }
                // A null or empty string counts as no filter, so these arguments cannot select
                // rows whose name, vendor or version is empty.
                if (!string.IsNullOrEmpty(appName))
                {
                    conditions.Add("AppName = $name");
                    command.Parameters.AddWithValue("$name", appName);
                }
                if (!string.IsNullOrEmpty(appVendor))
                {
                    conditions.Add("AppVendor = $vendor");
                    command.Parameters.AddWithValue("$vendor", appVendor);
                }
                if (!string.IsNullOrEmpty(appVersion))
                {
                    conditions.Add("AppVersion = $version");
                    command.Parameters.AddWithValue("$version", appVersion);
                }
                if (lastSeenSince.HasValue)
                {
                    // LastSeen filters form a half-open range, inclusive at the since bound and
                    // exclusive at the before bound, compared on the stored text.
                    conditions.Add("LastSeen >= $lastSeenSince");
                    command.Parameters.AddWithValue("$lastSeenSince", FormatScanTimestamp(lastSeenSince.Value));
                }
                if (lastSeenBefore.HasValue)
                {
                    conditions.Add("LastSeen < $lastSeenBefore");
                    command.Parameters.AddWithValue("$lastSeenBefore", FormatScanTimestamp(lastSeenBefore.Value));
                }
                if (stateUpdatedOnSince.HasValue)
                {
                    conditions.Add("StateUpdatedOn IS NOT NULL AND StateUpdatedOn >= $stateUpdatedOnSince");
                    command.Parameters.AddWithValue("$stateUpdatedOnSince", FormatScanTimestamp(stateUpdatedOnSince.Value));
                    // Filtering on StateUpdatedOn forces that flag on, so the returned entries
                    // carry the value the caller filtered on.
                    timestampFields |= ScanEntryTimestampFields.StateUpdatedOn;
                }
                if (stateUpdatedOnBefore.HasValue)
                {
                    conditions.Add("StateUpdatedOn IS NOT NULL AND StateUpdatedOn < $stateUpdatedOnBefore");
                    command.Parameters.AddWithValue("$stateUpdatedOnBefore", FormatScanTimestamp(stateUpdatedOnBefore.Value));
                    timestampFields |= ScanEntryTimestampFields.StateUpdatedOn;
                }
                if (isUninstalled.HasValue)
                {
                    // true selects every closed row. false selects open active rows through the
                    // shared clause. Open rows that are inactive, such as ones with IsInstalled 0,
                    // match neither.
                    if (isUninstalled.Value)
                    {
                        conditions.Add("StateUpdatedOn IS NOT NULL");
                        timestampFields |= ScanEntryTimestampFields.StateUpdatedOn;
                    }
                    else
                    {
                        conditions.Add(ActiveInstalledWhereClause);
                    }
                }

                // There is no ORDER BY, so rows come back in whatever order SQLite returns them.
                command.CommandText = @"SELECT " + ScanEntrySelectColumns + @" FROM ScanTable";
                if (conditions.Count > 0)
                {
                    command.CommandText += " WHERE " + string.Join(" AND ", conditions);
                }

                var results = new List<ScanEntry>();
                try
                {
                    using var reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        results.Add(ReadScanEntry(reader, timestampFields, logger));
                    }
                    if (logger != null)
                        logger.LogInformation("Queried {Count} ScanEntries.", results.Count);
                }
                catch (Exception ex)
                {
                    if (logger != null)
                        logger.LogError(ex, "Error querying ScanEntries");
                    throw;
                }

                return results;
            }
        }

        /// <summary>
        /// Marks all active ScanEntries in the given scope whose identity and version are not in the
        /// list of scanned apps as uninstalled. When authoritative sources are supplied, only rows
        /// from those sources are considered; otherwise every non-process source is.
        /// </summary>
        public static int MarkUnseenAppsAsUninstalled(List<Tuple<string, string, string>> scannedApps, ILogger logger = null)
        {
            // Convenience form: machine scope and no source list, so every source other than
            // process, portable and folder is authoritative.
            return MarkUnseenAppsAsUninstalled(scannedApps, null, "m", logger);
        }

        public static int MarkUnseenAppsAsUninstalled(
            List<Tuple<string, string, string>> scannedApps,
            IReadOnlyCollection<string> authoritativeSources,
            ILogger logger = null)
        {
            // Same as the full overload, with the scope fixed to machine.
            return MarkUnseenAppsAsUninstalled(scannedApps, authoritativeSources, "m", logger);
        }

        public static int MarkUnseenAppsAsUninstalled(
            List<Tuple<string, string, string>> scannedApps,
            IReadOnlyCollection<string> authoritativeSources,
            string authoritativeScope,
            ILogger logger = null)
        {
            lock (_dbLock)
            using (var connection = DatabaseFactory.CreateApplicationConnection())
            {
                using var command = connection.CreateCommand();

                var authoritativeScopeNormalized = Common.Inventory.InventoryScope.NormalizeOrMachine(authoritativeScope);
                // Scanned apps are grouped by a trimmed, lower-cased name||vendor key, and each
                // key keeps its list of non-blank versions. For example, ("App","Co","2.0") and ("
                // app ","CO","") both key to app||co and together yield the version list [2.0].
                var groupedSeenVersions = scannedApps
                    .GroupBy(a => BuildAppIdentityKey(a.Item1, a.Item2), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        g => g.Key,
                        g => g.Select(x => x.Item3).Where(x => !string.IsNullOrWhiteSpace(x)).ToList(),
                        StringComparer.OrdinalIgnoreCase);

                // Sources are trimmed, lower-cased and de-duplicated, and blank entries are
                // dropped, so a list holding only blanks behaves like no list.
                var normalizedSources = (authoritativeSources ?? Array.Empty<string>())
                    .Where(source => !string.IsNullOrWhiteSpace(source))
                    .Select(source => source.Trim().ToLowerInvariant())
                    .Distinct(StringComparer.Ordinal)
                    .ToList();

                // Anything other than a portable/process observation is authoritative.
                // This lets registry rows age out when ARP disappears and WMI rows when
                // Win32_Product disappears.
                var sourceClause = "LOWER(TRIM(COALESCE(AppSource, ''))) NOT IN ('process','portable','folder')";
                if (normalizedSources.Count > 0)
                {
                    var placeholders = new List<string>(normalizedSources.Count);
                    // Each source gets its own numbered parameter. For example, registry and store
                    // produce IN ($source0, $source1).
                    for (var i = 0; i < normalizedSources.Count; i++)
                    {
                        var paramName = $"$source{i}";
                        placeholders.Add(paramName);
                        command.Parameters.AddWithValue(paramName, normalizedSources[i]);
                    }

                    sourceClause = $"LOWER(TRIM(COALESCE(AppSource, ''))) IN ({string.Join(", ", placeholders)})";
                }

                command.Parameters.AddWithValue("$scope", authoritativeScopeNormalized);
                // Only open active rows in the given scope are candidates, so rows that are
                // already closed or inactive are never stamped again here.
                command.CommandText = @"SELECT Id, AppName, AppVendor, AppVersion FROM ScanTable WHERE " + ActiveInstalledWhereClause + @" AND Scope = $scope AND " + sourceClause;

                using var reader = command.ExecuteReader();
                var uninstalledIds = new List<int>();
                while (reader.Read())
                {
                    var dbName = reader.GetString(1);
                    var dbVendor = reader.GetString(2);
                    var dbVersion = reader.GetString(3);

                    var dbKey = BuildAppIdentityKey(dbName, dbVendor);
                    // A row stays open when its name||vendor key was scanned and any scanned
                    // version matches it loosely. A key scanned only with blank versions has an
                    // empty list, so all of its rows are closed.
                    var shouldKeepOpen = groupedSeenVersions.TryGetValue(dbKey, out var seenVersions) &&
                                         seenVersions.Any(seenVersion => VersionsMatchForInventory(dbVersion, seenVersion));

                    if (!shouldKeepOpen)
                    {
                        uninstalledIds.Add(reader.GetInt32(0));
                    }
                }

                // Close the reader before issuing the UPDATE commands.
                reader.Close();

                // Each row is closed by its own statement with its own now timestamp, outside any
                // transaction, so rows closed before an exception stay closed. AppStatus is not
                // changed here.
                foreach (var id in uninstalledIds)
                {
                    using var updateCmd = connection.CreateCommand();
                    updateCmd.CommandText = @"
                        UPDATE ScanTable
                        SET StateUpdatedOn = $now, IsInstalled = 0, ChangelogTransmittedOn = NULL
                        WHERE Id = $id";
                    updateCmd.Parameters.AddWithValue("$now", FormatScanTimestamp(DateTime.UtcNow));
                    updateCmd.Parameters.AddWithValue("$id", id);
                    updateCmd.ExecuteNonQuery();

                    if (logger != null)
                        logger.LogInformation("Marked ScanEntry Id={Id} as uninstalled.", id);
                }

                if (logger != null)
                    logger.LogInformation("Marked {Count} ScanEntries as uninstalled.", uninstalledIds.Count);

                return uninstalledIds.Count;
            }
        }

        /// <summary>
        /// Returns closed ScanEntries that still need a changelog/telemetry transmission.
        /// An entry is considered "pending" when StateUpdatedOn is set (item was closed out) and
        /// ChangelogTransmittedOn is NULL (changelog has not yet been sent to the cloud). Call
        /// MarkChangelogTransmitted after successful transmission so the entry is not re-sent.
        /// </summary>
        public static List<ScanEntry> GetEntriesPendingChangelogTransmission(ILogger logger = null)
        {
            lock (_dbLock)
            using (var connection = DatabaseFactory.CreateApplicationConnection())
            {
                using var command = connection.CreateCommand();
                // Pending means closed and not yet stamped as transmitted. Rows stay pending until
                // MarkChangelogTransmitted stamps them.
                command.CommandText = @"SELECT " + ScanEntrySelectColumns + @" FROM ScanTable WHERE StateUpdatedOn IS NOT NULL AND ChangelogTransmittedOn IS NULL";

                var results = new List<ScanEntry>();
                try
                {
                    using var reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        // The Telemetry preset parses StateUpdatedOn, RemediatedOn and
                        // InstalledOn, while FirstDetectedOn and ChangelogTransmittedOn come back
                        // null. A NULL AppStatus reads as 'uninstalled' because every row here is
                        // closed.
                        results.Add(ReadScanEntry(reader, ScanEntryTimestampFields.Telemetry, logger, defaultAppStatus: "uninstalled"));
                    }
                    if (results.Count > 0 && logger != null)
                        logger.LogInformation("Found {Count} closed entries pending changelog transmission.", results.Count);
                }
                catch (Exception ex)
                {
                    if (logger != null)
                        logger.LogError(ex, "Error querying entries pending changelog transmission");
                    throw;
                }

                return results;
            }
        }

        /// <summary>
        /// Converts open tracking rows that are clearly no longer active into closed rows.
        /// This keeps uninstall/update inventory accurate even when reconciliation marked IsInstalled = 0
        /// but did not complete the ScanEntry state transition.
        /// </summary>
        public static int NormalizeInactiveOpenRows(ILogger logger = null)
        {
            lock (_dbLock)
            using (var connection = DatabaseFactory.CreateApplicationConnection())
            {
                using var command = connection.CreateCommand();
                // Closes open rows that are inactive because IsInstalled is 0 or their status is
                // one of the inactive statuses. 'updated' keeps its status, and every other
                // status, the cloud and hardresync ones included, becomes 'uninstalled'. The close
                // time is LastSeen, or now when LastSeen is empty, and RemediatedOn takes the same
                // value only if it was NULL. For example, an open row with IsInstalled 0 and
                // LastSeen 09:00 gets StateUpdatedOn 09:00 and AppStatus 'uninstalled'.
                command.CommandText = @"
                    UPDATE ScanTable
                    SET AppStatus = CASE
                            WHEN LOWER(TRIM(COALESCE(AppStatus, ''))) = 'updated' THEN 'updated'
                            ELSE 'uninstalled'
                        END,
                        StateUpdatedOn = COALESCE(NULLIF(LastSeen, ''), $now),
                        RemediatedOn = COALESCE(RemediatedOn, COALESCE(NULLIF(LastSeen, ''), $now)),
                        ChangelogTransmittedOn = NULL
                    WHERE StateUpdatedOn IS NULL
                      AND (
                            IsInstalled = 0
                            OR LOWER(TRIM(COALESCE(AppStatus, ''))) IN ('uninstalled','updated','cloud-reconciled-uninstall','hardresync-pending','hardresync-uninstalled')
                          );";
                command.Parameters.AddWithValue("$now", FormatScanTimestamp(DateTime.UtcNow));

                // The count is the number of rows SQLite reports as changed, and it is returned
                // unchanged.
                var changed = command.ExecuteNonQuery();
                if (changed > 0 && logger != null)
                {
                    logger.LogInformation(
                        "[ScanData] Normalized {Count} inactive open ScanEntries into pending uninstall changelog rows.",
                        changed);
                }

                return changed;
            }
        }

        /// <summary>
        /// Marks closed ScanEntries as having had their changelog/telemetry row transmitted to the cloud,
        /// so each closed entry is transmitted once, even across timer cycles or service restarts.
        /// </summary>
        public static void MarkChangelogTransmitted(IEnumerable<int> entryIds, ILogger logger = null)
        {
            if (entryIds == null)
                return;

            // A sequence that already is a collection is used as it is; anything else is
            // materialized once, so Count and the loop see the same ids.
            var ids = entryIds as ICollection<int> ?? entryIds.ToList();
            if (ids.Count == 0)
                return;

            lock (_dbLock)
            using (var connection = DatabaseFactory.CreateApplicationConnection())
            {
                // One transaction, so every id is stamped or none is. The IS NULL guard keeps the
                // first transmission time when an id is marked twice. The logged count is the
                // number of ids supplied, including ids that matched no row.
                using var transaction = connection.BeginTransaction();
                try
                {
                    var now = FormatScanTimestamp(DateTime.UtcNow);
                    foreach (var id in ids)
                    {
                        using var command = connection.CreateCommand();
                        command.Transaction = transaction;
                        command.CommandText = "UPDATE ScanTable SET ChangelogTransmittedOn = $now WHERE Id = $id AND ChangelogTransmittedOn IS NULL";
                        command.Parameters.AddWithValue("$now", now);
                        command.Parameters.AddWithValue("$id", id);
                        command.ExecuteNonQuery();
                    }

                    transaction.Commit();

                    if (logger != null)
                        logger.LogInformation("Marked {Count} ScanEntries as changelog-transmitted.", ids.Count);
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    if (logger != null)
                        logger.LogError(ex, "Failed to mark ScanEntries changelog-transmitted");
                    throw;
                }
            }
        }

        /// <summary>
        /// Clears ChangelogTransmittedOn on any closed-out entry whose StateUpdatedOn is within the
        /// supplied look-back window so the next changelog cycle re-transmits them.
        /// Returns the number of re-armed rows.
        /// </summary>
        public static int ResetChangelogAckForRecentClosures(TimeSpan window, ILogger logger = null)
        {
            // A zero or negative window re-arms nothing and returns 0 without touching the
            // database.
            if (window <= TimeSpan.Zero)
                return 0;

            // The cutoff is computed once, before the lock. For example, a seven-day window
            // re-arms rows whose StateUpdatedOn falls within seven days before this call.
            var cutoffIso = FormatScanTimestamp(DateTime.UtcNow.Subtract(window));

            lock (_dbLock)
            using (var connection = DatabaseFactory.CreateApplicationConnection())
            using (var command = connection.CreateCommand())
            {
                // Rows that are still pending also match and are counted in the returned number,
                // although their value was already NULL.
                command.CommandText = @"
                    UPDATE ScanTable
                    SET ChangelogTransmittedOn = NULL
                    WHERE StateUpdatedOn IS NOT NULL
                      AND StateUpdatedOn >= $cutoff;";
                command.Parameters.AddWithValue("$cutoff", cutoffIso);

                var changed = command.ExecuteNonQuery();
                if (logger != null)
                {
                    logger.LogInformation(
                        "[ScanData] Re-armed changelog transmission for {Count} closed entries within last {Days}d (cutoff={Cutoff})",
                        changed, window.TotalDays, cutoffIso);
                }

                return changed;
            }
        }

        /// <summary>
        /// Maps one row selected with ScanEntrySelectColumns into a ScanEntry by fixed ordinal.
        /// FirstSeen and LastSeen are always parsed: FirstSeen falls back to now and LastSeen to
        /// FirstSeen. Each optional timestamp is parsed only when its flag is set. An unreadable
        /// RemediatedOn falls back to the parsed StateUpdatedOn, which falls back to LastSeen. When
        /// the StateUpdatedOn flag is off, that fallback is null.
        /// </summary>
        private static ScanEntry ReadScanEntry(
            SqliteDataReader reader,
            ScanEntryTimestampFields timestampFields,
            ILogger? logger,
            string defaultAppStatus = "installed")
        {
            var id = reader.GetInt32(0);
            var firstSeen = ReadRequiredScanTimestamp(reader, 4, id, "FirstSeen", DateTime.UtcNow, logger);
            var lastSeen = ReadRequiredScanTimestamp(reader, 5, id, "LastSeen", firstSeen, logger);
            var stateUpdatedOn = timestampFields.HasFlag(ScanEntryTimestampFields.StateUpdatedOn)
                ? ReadOptionalScanTimestamp(reader, 7, id, "StateUpdatedOn", lastSeen, logger)
                : null;

            return new ScanEntry
            {
                Id = id,
                AppName = reader.GetString(1),
                AppVendor = reader.GetString(2),
                AppVersion = reader.GetString(3),
                FirstSeen = firstSeen,
                LastSeen = lastSeen,
                MatchType = (ScanMatchType)reader.GetInt32(6),
                StateUpdatedOn = stateUpdatedOn,
                FirstDetectedOn = timestampFields.HasFlag(ScanEntryTimestampFields.FirstDetectedOn)
                    ? ReadOptionalScanTimestamp(reader, 8, id, "FirstDetectedOn", null, logger)
                    : null,
                IsInstalled = !reader.IsDBNull(9) && reader.GetInt32(9) == 1,
                UninstallCommand = reader.IsDBNull(10) ? null : reader.GetString(10),
                ExploitProbability = reader.IsDBNull(11) ? (double?)null : reader.GetDouble(11),
                AppStatus = reader.IsDBNull(12) ? defaultAppStatus : reader.GetString(12),
                NextVersion = reader.IsDBNull(13) ? null : reader.GetString(13),
                RemediatedOn = timestampFields.HasFlag(ScanEntryTimestampFields.RemediatedOn)
                    ? ReadOptionalScanTimestamp(reader, 14, id, "RemediatedOn", stateUpdatedOn, logger)
                    : null,
                Path = reader.IsDBNull(15) ? null : reader.GetString(15),
                AppSource = reader.IsDBNull(16) ? null : reader.GetString(16),
                ChangelogTransmittedOn = timestampFields.HasFlag(ScanEntryTimestampFields.ChangelogTransmittedOn)
                    ? ReadOptionalScanTimestamp(reader, 17, id, "ChangelogTransmittedOn", DateTime.UtcNow, logger)
                    : null,
                InstalledOn = timestampFields.HasFlag(ScanEntryTimestampFields.InstalledOn)
                    ? ReadOptionalScanTimestamp(reader, 18, id, "InstalledOn", null, logger)
                    : null,
                // Ordinals 19..21 carry the scope columns; a NULL scope falls back to machine scope.
                Scope = reader.IsDBNull(19) ? "m" : Common.Inventory.InventoryScope.NormalizeOrMachine(reader.GetString(19)),
                PrincipalSid = reader.IsDBNull(20) ? null : reader.GetString(20),
                PrincipalName = reader.IsDBNull(21) ? null : reader.GetString(21),
            };
        }

        /// <summary>
        /// Never fails. NULL or unparseable text yields the fallback converted to UTC, with a
        /// warning naming the row and the column. The fallbacks passed in this class are already
        /// UTC values, so the conversion leaves them unchanged.
        /// </summary>
        private static DateTime ReadRequiredScanTimestamp(
            SqliteDataReader reader,
            int ordinal,
            int rowId,
            string columnName,
            DateTime fallbackUtc,
            ILogger? logger)
        {
            var normalizedFallback = fallbackUtc.ToUniversalTime();
            if (reader.IsDBNull(ordinal))
            {
                logger?.LogWarning(
                    "[ScanData] ScanTable row {RowId} has NULL {ColumnName}; using fallback {FallbackUtc:o}",
                    rowId,
                    columnName,
                    normalizedFallback);
                return normalizedFallback;
            }

            var value = reader.GetString(ordinal);
            if (TryParseScanTimestamp(value, out var parsed))
            {
                return parsed;
            }

            logger?.LogWarning(
                "[ScanData] ScanTable row {RowId} has invalid {ColumnName} timestamp '{Timestamp}'; using fallback {FallbackUtc:o}",
                rowId,
                columnName,
                value,
                normalizedFallback);
            return normalizedFallback;
        }

        /// <summary>
        /// NULL or blank text means the value is not set and returns null without logging. Only
        /// unparseable text logs a warning and returns the fallback, which may itself be null.
        /// </summary>
        private static DateTime? ReadOptionalScanTimestamp(
            SqliteDataReader reader,
            int ordinal,
            int rowId,
            string columnName,
            DateTime? fallbackUtc,
            ILogger? logger)
        {
            if (reader.IsDBNull(ordinal))
            {
                return null;
            }

            var value = reader.GetString(ordinal);
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            if (TryParseScanTimestamp(value, out var parsed))
            {
                return parsed;
            }

            var fallbackText = fallbackUtc?.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) ?? "null";
            logger?.LogWarning(
                "[ScanData] ScanTable row {RowId} has invalid {ColumnName} timestamp '{Timestamp}'; using fallback {FallbackUtc}",
                rowId,
                columnName,
                value,
                fallbackText);
            return fallbackUtc?.ToUniversalTime();
        }

        /// <summary>
        /// Builds a key that ignores case and surrounding spaces. For example, (" Foo ", "Vendor")
        /// becomes "foo||vendor", and a null name or vendor becomes an empty part.
        /// </summary>
        private static string BuildAppIdentityKey(string? appName, string? appVendor)
        {
            return string.Join(
                "||",
                (appName ?? string.Empty).Trim().ToLowerInvariant(),
                (appVendor ?? string.Empty).Trim().ToLowerInvariant());
        }

        /// <summary>
        /// Extends the identity key with the version normalized by
        /// EnhancedVersionUtils.NormalizeForEquality, giving name||vendor||version.
        /// </summary>
        private static string BuildAppVersionCompareKey(string? appName, string? appVendor, string? version)
        {
            return string.Join(
                "||",
                BuildAppIdentityKey(appName, appVendor),
                EnhancedVersionUtils.NormalizeForEquality(version));
        }

        private static int UpsertProcessObservation(
            SqliteConnection connection,
            string appName,
            string appVendor,
            string appVersion,
            ScanMatchType matchType,
            string path,
            string appSource,
            ILogger? logger,
            string scope = "m",
            string? principalSid = null,
            string? principalName = null)
        {
            scope = Common.Inventory.InventoryScope.NormalizeOrMachine(scope);
            var nowIso = FormatScanTimestamp(DateTime.UtcNow);
            // The normalized key is used both as the lookup value and as the value stored in Path,
            // so later lookups compare stored keys with keys built the same way.
            var pathKey = NormalizePathKey(path);

            // A running file is evidence that the application is installed, but it is not itself
            // an installation event. When a matching registry/store/system installation already has
            // an open row whose install path contains the process, refresh that row instead of
            // creating a shadow process row.
            var matchingAuthoritativeId = TryFindMatchingAuthoritativeInstall(connection, appName, appVendor, appVersion, path, scope);
            if (matchingAuthoritativeId != null)
            {
                using var refresh = connection.CreateCommand();
                // Only LastSeen, MatchType and FirstDetectedOn change on the installed row; its
                // source, path and status stay as the installation reported them. FirstDetectedOn
                // becomes now when a non-zero match appears with none recorded, is cleared when
                // the match is 0, and is kept otherwise.
                refresh.CommandText = @"
                    UPDATE ScanTable
                    SET LastSeen = $now,
                        MatchType = $matchType,
                        FirstDetectedOn = CASE
                            WHEN $matchType <> 0 AND FirstDetectedOn IS NULL THEN $now
                            WHEN $matchType = 0 THEN NULL
                            ELSE FirstDetectedOn
                        END
                    WHERE Id = $id;";
                refresh.Parameters.AddWithValue("$now", nowIso);
                refresh.Parameters.AddWithValue("$matchType", (int)matchType);
                refresh.Parameters.AddWithValue("$id", matchingAuthoritativeId.Value);
                refresh.ExecuteNonQuery();

                logger?.LogDebug(
                    "Refreshed installed ScanEntry Id={Id} from process observation {Path}",
                    matchingAuthoritativeId.Value,
                    path);

                return matchingAuthoritativeId.Value;
            }

            int? existingId = null;
            ScanMatchType existingMatchType = ScanMatchType.None;
            DateTime existingFirstSeen = DateTime.UtcNow;

            using (var lookup = connection.CreateCommand())
            {
                // Process rows also take the normalized path as part of their identity, so the
                // same app running from two folders keeps two rows. Open rows come first, then the
                // oldest FirstSeen and the lowest Id. A closed row is reopened only when no open
                // row matches.
                lookup.CommandText = @"
                    SELECT Id, MatchType, FirstSeen, AppVersion
                    FROM ScanTable
                    WHERE AppName = $name
                      AND AppVendor = $vendor
                      AND Scope = $scope
                      AND LOWER(TRIM(COALESCE(Path, ''))) = $pathKey
                      AND LOWER(TRIM(COALESCE(AppSource, ''))) IN ('process','portable','folder')
                    ORDER BY
                      CASE WHEN StateUpdatedOn IS NULL THEN 0 ELSE 1 END,
                      FirstSeen ASC,
                      Id ASC;";
                lookup.Parameters.AddWithValue("$name", appName);
                lookup.Parameters.AddWithValue("$vendor", appVendor);
                lookup.Parameters.AddWithValue("$scope", scope);
                lookup.Parameters.AddWithValue("$pathKey", pathKey);

                // Version matching also accepts a shorter leading version reported by
                // another source for the same application.
                using var reader = lookup.ExecuteReader();
                while (reader.Read())
                {
                    var candidateId = reader.GetInt32(0);
                    var candidateVersion = reader.IsDBNull(3) ? string.Empty : reader.GetString(3);
                    if (!VersionsMatchForInventory(candidateVersion, appVersion))
                    {
                        continue;
                    }

                    var existingVersion = candidateId;
                    existingId = existingVersion;
                    existingMatchType = (ScanMatchType)reader.GetInt32(1);
                    existingFirstSeen = ReadRequiredScanTimestamp(
                        reader,
                        2,
                        existingVersion,
                        "FirstSeen",
                        DateTime.UtcNow,
                        logger);
                    break;
                }
            }

            if (existingId == null)
            {
                // Process rows always start installed, with no InstalledOn and no uninstall
                // command, and a blank source is stored as 'process'.
                const string insert = @"
                    INSERT INTO ScanTable (AppName, AppVendor, AppVersion, FirstSeen, InstalledOn, LastSeen, MatchType, StateUpdatedOn, FirstDetectedOn, IsInstalled, AppStatus, UninstallCommand, Path, AppSource, Scope, PrincipalSid, PrincipalName)
                    VALUES ($name, $vendor, $version, $now, NULL, $now, $matchType, NULL, $vulnDetectedOn, 1, 'installed', NULL, $path, $appSource, $scope, $principalSid, $principalName);";

                using var insertCmd = connection.CreateCommand();
                insertCmd.CommandText = insert;
                insertCmd.Parameters.AddWithValue("$name", appName);
                insertCmd.Parameters.AddWithValue("$vendor", appVendor);
                insertCmd.Parameters.AddWithValue("$version", appVersion);
                insertCmd.Parameters.AddWithValue("$now", nowIso);
                insertCmd.Parameters.AddWithValue("$matchType", (int)matchType);
                insertCmd.Parameters.AddWithValue("$vulnDetectedOn", matchType != ScanMatchType.None ? nowIso : DBNull.Value);
                insertCmd.Parameters.AddWithValue("$path", pathKey);
                insertCmd.Parameters.AddWithValue("$appSource", string.IsNullOrWhiteSpace(appSource) ? "process" : appSource);
                insertCmd.Parameters.AddWithValue("$scope", scope);
                insertCmd.Parameters.AddWithValue("$principalSid", (object?)principalSid ?? DBNull.Value);
                insertCmd.Parameters.AddWithValue("$principalName", (object?)principalName ?? DBNull.Value);
                insertCmd.ExecuteNonQuery();

                using var getIdCmd = connection.CreateCommand();
                getIdCmd.CommandText = "SELECT last_insert_rowid();";
                var newId = Convert.ToInt32(getIdCmd.ExecuteScalar());

                logger?.LogInformation(
                    "Inserted process-observed ScanEntry: {AppName} {AppVendor} {AppVersion} Path={Path} Id={Id}",
                    appName, appVendor, appVersion, path, newId);
                return newId;
            }

            var reopenedVulnerability = existingMatchType == ScanMatchType.None && matchType != ScanMatchType.None;
            var cleanedVulnerability = existingMatchType != ScanMatchType.None && matchType == ScanMatchType.None;
            // Unlike the general branch, a matched process row is always reopened, and Path and
            // AppSource are overwritten.
            var update = @"
                UPDATE ScanTable
                SET FirstSeen = COALESCE(FirstSeen, $firstSeenFallback),
                    LastSeen = $now,
                    MatchType = $matchType,
                    IsInstalled = 1,
                    StateUpdatedOn = NULL,
                    AppStatus = 'installed',
                    NextVersion = NULL,
                    RemediatedOn = NULL,
                    Path = $path,
                    AppSource = $appSource";
            if (reopenedVulnerability)
            {
                update += ", FirstDetectedOn = $vulnDetectedOn";
            }
            else if (cleanedVulnerability)
            {
                update += ", FirstDetectedOn = NULL";
            }
            update += " WHERE Id = $id;";

            using var updateCmd = connection.CreateCommand();
            updateCmd.CommandText = update;
            updateCmd.Parameters.AddWithValue("$firstSeenFallback", FormatScanTimestamp(existingFirstSeen));
            updateCmd.Parameters.AddWithValue("$now", nowIso);
            updateCmd.Parameters.AddWithValue("$matchType", (int)matchType);
            updateCmd.Parameters.AddWithValue("$path", pathKey);
            updateCmd.Parameters.AddWithValue("$appSource", string.IsNullOrWhiteSpace(appSource) ? "process" : appSource);
            updateCmd.Parameters.AddWithValue("$id", existingId.Value);
            if (reopenedVulnerability)
            {
                updateCmd.Parameters.AddWithValue("$vulnDetectedOn", nowIso);
            }
            updateCmd.ExecuteNonQuery();

            logger?.LogDebug(
                "Updated process-observed ScanEntry: {AppName} {AppVendor} {AppVersion} Path={Path} Id={Id}",
                appName, appVendor, appVersion, path, existingId.Value);
            return existingId.Value;
        }

        private static int? TryFindMatchingAuthoritativeInstall(
            SqliteConnection connection,
            string appName,
            string appVendor,
            string appVersion,
            string processPath,
            string scope = "m")
        {
            scope = Common.Inventory.InventoryScope.NormalizeOrMachine(scope);
            using var lookup = connection.CreateCommand();
            // Candidates are open active rows whose source is exactly registry, store or system,
            // oldest first.
            lookup.CommandText = @"
                SELECT Id, AppVersion, Path
                FROM ScanTable
                WHERE AppName = $name
                  AND AppVendor = $vendor
                  AND Scope = $scope
                  AND StateUpdatedOn IS NULL
                  AND LOWER(TRIM(COALESCE(AppSource, ''))) IN ('registry','store','system')
                  AND " + ActiveInstalledWhereClause + @"
                ORDER BY FirstSeen ASC, Id ASC;";
            lookup.Parameters.AddWithValue("$name", appName);
            lookup.Parameters.AddWithValue("$vendor", appVendor);
            lookup.Parameters.AddWithValue("$scope", scope);

            using var reader = lookup.ExecuteReader();
            // The first candidate whose version matches loosely and whose Path contains the
            // process path wins. Rows with no Path can never match.
            while (reader.Read())
            {
                var candidateVersion = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                if (!VersionsMatchForInventory(candidateVersion, appVersion))
                {
                    continue;
                }

                var installPath = reader.IsDBNull(2) ? null : reader.GetString(2);
                if (IsProcessPathUnderInstallPath(processPath, installPath))
                {
                    return reader.GetInt32(0);
                }
            }

            return null;
        }

        /// <summary>
        /// Trimmed, case-insensitive check against the three sources that the SQL filters spell in
        /// lower case.
        /// </summary>
        private static bool IsPortableProcessSource(string? appSource)
        {
            var source = (appSource ?? string.Empty).Trim();
            return string.Equals(source, "process", StringComparison.OrdinalIgnoreCase)
                || string.Equals(source, "portable", StringComparison.OrdinalIgnoreCase)
                || string.Equals(source, "folder", StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizePathKey(string? path)
            => Common.Inventory.InventoryIdentityPolicy.NormalizePath(path);

        /// <summary>
        /// Works on normalized paths with a trailing backslash removed from the install path. If
        /// normalization gives c:\apps\tool\ for the install and c:\apps\tool\bin\tool.exe for the
        /// process, the process is under the install. A process at c:\apps\toolkit\x.exe is not,
        /// because the prefix test requires the backslash after the install path.
        /// </summary>
        private static bool IsProcessPathUnderInstallPath(string? processPath, string? installPath)
        {
            if (string.IsNullOrWhiteSpace(installPath))
            {
                return false;
            }

            var normalizedProcess = NormalizePathKey(processPath);
            var normalizedInstall = NormalizePathKey(installPath).TrimEnd('\\');
            if (string.IsNullOrWhiteSpace(normalizedInstall))
            {
                return false;
            }

            return string.Equals(normalizedProcess, normalizedInstall, StringComparison.OrdinalIgnoreCase)
                || normalizedProcess.StartsWith(normalizedInstall + "\\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Symmetric loose match: equal normalized versions match, and so does a version that
        /// extends the other at a dot boundary. For example, 1.2 matches 1.2.3 but not 1.20,
        /// because 1.20 does not start with "1.2.". A short version can therefore match several
        /// longer ones. When either side normalizes to blank, the raw trimmed strings must be equal
        /// ignoring case, so two blank versions match.
        /// </summary>
        private static bool VersionsMatchForInventory(string? left, string? right)
        {
            var normalizedLeft = EnhancedVersionUtils.NormalizeForEquality(left);
            var normalizedRight = EnhancedVersionUtils.NormalizeForEquality(right);
            if (string.IsNullOrWhiteSpace(normalizedLeft) || string.IsNullOrWhiteSpace(normalizedRight))
            {
                return string.Equals((left ?? string.Empty).Trim(), (right ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
            }

            if (string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return normalizedLeft.StartsWith(normalizedRight + ".", StringComparison.OrdinalIgnoreCase)
                || normalizedRight.StartsWith(normalizedLeft + ".", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing value on either side counts as a match. Otherwise the two times must be equal
        /// after UTC conversion, so even a one-second difference rejects the candidate.
        /// </summary>
        private static bool InstalledOnMatchesForRevival(DateTime? candidateInstalledOn, DateTime? reportedInstalledOn)
        {
            if (!candidateInstalledOn.HasValue || !reportedInstalledOn.HasValue)
            {
                return true;
            }

            return candidateInstalledOn.Value.ToUniversalTime() == reportedInstalledOn.Value.ToUniversalTime();
        }

        /// <summary>
        /// Runs on the caller's connection, inside the caller's lock. It collects every open active
        /// non-process row for this name, vendor and scope, then deletes each one other than
        /// currentId whose version loosely matches. Deletion removes the row outright instead of
        /// closing it, so a pruned duplicate never produces a changelog entry.
        /// </summary>
        private static void ReconcileInstalledRows(
            SqliteConnection connection,
            int currentId,
            string appName,
            string appVendor,
            string appVersion,
            string transitionTimeIso,
            string scope,
            ILogger? logger = null)
        {
            scope = Common.Inventory.InventoryScope.NormalizeOrMachine(scope);
            // Keep one active installed row per App Name + Vendor + Version + Scope.
            var candidateIds = new List<(int Id, string Version)>();
            using (var candidate = connection.CreateCommand())
            {
                candidate.CommandText = @"
                                        SELECT Id, AppVersion
                    FROM ScanTable
                                        WHERE AppName = $name
                                            AND AppVendor = $vendor
                                            AND Scope = $scope
                                            AND LOWER(TRIM(COALESCE(AppSource, ''))) NOT IN ('process','portable','folder')
                                            AND " + ActiveInstalledWhereClause + ";";
                candidate.Parameters.AddWithValue("$name", appName);
                candidate.Parameters.AddWithValue("$vendor", appVendor);
                candidate.Parameters.AddWithValue("$scope", scope);

                using var crdr = candidate.ExecuteReader();
                while (crdr.Read())
                {
                    candidateIds.Add((
                        crdr.GetInt32(0),
                        crdr.IsDBNull(1) ? string.Empty : crdr.GetString(1)));
                }
            }

            // With zero or one candidate there is nothing to prune.
            if (candidateIds.Count <= 1)
            {
                return;
            }

            // For example, with open rows 4 at 1.2, 7 at 1.2.3 and 9 at 2.0, and currentId 7
            // reported as 1.2.3: row 4 matches loosely and is deleted, row 7 is kept because it is
            // current, and row 9 does not match and stays.
            var duplicateIds = candidateIds
                .Where(x => x.Id != currentId && VersionsMatchForInventory(x.Version, appVersion))
                .Select(x => x.Id)
                .ToList();

            foreach (var id in duplicateIds)
            {
                using var deleteDup = connection.CreateCommand();
                deleteDup.CommandText = "DELETE FROM ScanTable WHERE Id = $id";
                deleteDup.Parameters.AddWithValue("$id", id);
                deleteDup.ExecuteNonQuery();

                if (logger != null)
                {
                    logger.LogWarning("[ScanData] Deleted duplicate active ScanEntry Id={Id} for {AppName} {AppVendor} {AppVersion}", id, appName, appVendor, appVersion);
                }
            }
        }

        /// <summary>
        /// Removes all inventory. It counts the rows, drops the table, recreates and migrates it,
        /// then clears in-flight telemetry through TelemetryInFlight.ClearAll and reports that
        /// call's count. The count comes before the drop so the summary can state how many entries
        /// were lost.
        /// </summary>
        public static HardResyncSummary ResetScanTableForHardResync(ILogger? logger = null)
        {
            lock (_dbLock)
            using (var connection = DatabaseFactory.CreateApplicationConnection())
            {
                var dropped = 0;

                try
                {
                    using var countCommand = connection.CreateCommand();
                    countCommand.CommandText = "SELECT COUNT(1) FROM ScanTable;";
                    // Only SQLite error code 1 is caught here, which leaves dropped at zero. Any
                    // other SQLite error propagates before anything is dropped.
                    dropped = Convert.ToInt32(countCommand.ExecuteScalar() ?? 0);
                }
                catch (SqliteException ex) when (ex.SqliteErrorCode == 1)
                {
                    // Missing table means there is nothing to count.
                    logger?.LogWarning(ex, "[ScanData] ScanTable was missing before HardResync reset; recreating it");
                }

                using (var dropCommand = connection.CreateCommand())
                {
                    // IF EXISTS keeps the drop from failing when the count step found no table.
                    dropCommand.CommandText = "DROP TABLE IF EXISTS ScanTable;";
                    dropCommand.ExecuteNonQuery();
                }

                // Both calls run on this locked connection. The new table already carries the
                // scope-inclusive key, so the rebuild in EnsureScanTableScopeIdentity finds
                // nothing to do.
                CreateScanTable(connection, logger);
                MigrateScanTable(connection, logger);

                var clearedInFlightSignals = TelemetryInFlight.ClearAll(logger);

                logger?.LogInformation(
                    "[ScanData] HardResync reset completed: droppedScanEntries={Dropped}, clearedInFlightSignals={InFlight}",
                    dropped,
                    clearedInFlightSignals);

                // DeletedStaleEntries equals dropped because every row was removed, and the
                // recreated table starts empty.
                return new HardResyncSummary
                {
                    DroppedScanEntries = dropped,
                    ClearedInFlightSignals = clearedInFlightSignals,
                    DeletedStaleEntries = dropped,
                    DeletedDuplicateEntries = 0,
                    RemainingInstalledEntries = 0
                };
            }
        }
    }
}
