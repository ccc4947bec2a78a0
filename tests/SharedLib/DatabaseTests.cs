using BrateTia.Tests.Support;
using Microsoft.Data.Sqlite;
using SharedLib.Database;
using SharedLib.DataTables.Diag;
using SharedLib.Security;

namespace BrateTia.Tests.SharedLib;

public class DatabaseTests
{
    [Fact] // S5
    public void DatabaseFactory_CreatesEveryTableInTheTestFile()
    {
        var folder = TestEnvironment.UseFreshDatabase();
        Assert.True(DatabaseFactory.AreSystemsReady());
        Assert.True(File.Exists(Path.Combine(folder, "BrateTia.db")));
        Assert.True(DatabaseFactory.GetStatistics().DiagDatabaseSizeMB > 0);

        using var connection = DatabaseFactory.CreateApplicationConnection();
        foreach (var table in new[] { "MetadataTable", "ScanTable", "AvScanResults", "ScheduledScans", "InstrumentationTable", "TelemetryInFlightTable" })
        {
            Assert.True(DatabaseMigration.TableExists(connection, table), table);
        }
    }

    [Fact]
    public void DatabaseMigration_AddsOnlyMissingColumns()
    {
        TestEnvironment.UseFreshDatabase();
        using var connection = DatabaseFactory.CreateApplicationConnection();
        using (var create = connection.CreateCommand())
        {
            create.CommandText = "CREATE TABLE Legacy (Id INTEGER PRIMARY KEY, Name TEXT);";
            create.ExecuteNonQuery();
        }

        DatabaseMigration.MigrateTable(connection, "Legacy", new[]
        {
            new DatabaseMigration.ColumnDefinition("Id", "INTEGER"),
            new DatabaseMigration.ColumnDefinition("Name", "TEXT"),
            new DatabaseMigration.ColumnDefinition("Added", "INTEGER DEFAULT 7"),
        });

        using var read = connection.CreateCommand();
        read.CommandText = "INSERT INTO Legacy (Name) VALUES ('x'); SELECT Added FROM Legacy;";
        Assert.Equal(7L, read.ExecuteScalar());
    }

    [Fact] // S5: a ScanTable from before the user scope is migrated at start and keeps its rows.
    public void Initialize_MigratesAnOlderScanTableAndKeepsItsRows()
    {
        TestEnvironment.UseFreshDatabase();
        using var connection = DatabaseFactory.CreateApplicationConnection();
        using (var older = connection.CreateCommand())
        {
            older.CommandText = @"DROP TABLE ScanTable;
                CREATE TABLE ScanTable (Id INTEGER PRIMARY KEY AUTOINCREMENT, AppName TEXT NOT NULL, AppVendor TEXT NOT NULL,
                    AppVersion TEXT NOT NULL, FirstSeen TEXT NOT NULL, LastSeen TEXT NOT NULL, MatchType INTEGER NOT NULL,
                    IsInstalled INTEGER DEFAULT 1, StateUpdatedOn TEXT, UNIQUE(AppName, AppVendor, AppVersion, StateUpdatedOn));
                INSERT INTO ScanTable (AppName, AppVendor, AppVersion, FirstSeen, LastSeen, MatchType)
                    VALUES ('Editor', 'Vendor', '1.0', 'then', 'then', 0), ('Viewer', 'Vendor', '2.0', 'then', 'then', 0);";
            older.ExecuteNonQuery();
        }

        DatabaseFactory.InitializeApplication(TestEnvironment.Logger);

        using var read = connection.CreateCommand();
        read.CommandText = "SELECT group_concat(AppName || ':' || Scope, ',') FROM (SELECT * FROM ScanTable ORDER BY Id);";
        Assert.Equal("Editor:m,Viewer:m", read.ExecuteScalar());
    }

    [Fact] // S6
    public void MetaData_StoresValuesScanTimesAndProtectedValues()
    {
        TestEnvironment.UseFreshDatabase();
        MetaData.UpdateValue("Key", textValue: "text");
        Assert.Equal((null, "text"), MetaData.GetValue("Key"));
        MetaData.UpdateValue("Key", intValue: 5);
        Assert.Equal((5L, null), MetaData.GetValue("Key"));
        Assert.Throws<ArgumentException>(() => MetaData.UpdateValue("Key"));

        var started = new DateTime(2026, 2, 3, 4, 5, 6, DateTimeKind.Utc);
        Assert.Equal(DateTime.MinValue, MetaData.GetLastScanStartTime());
        MetaData.SetLastScanStartTime(started);
        Assert.Equal(started.Ticks, MetaData.GetLastScanStartTime().Ticks);

        using var connection = DatabaseFactory.CreateApplicationConnection();
        SecureMetadata.UpdateValueSecure("LicenseKey", connection, "ABCD-EFGH-IJKL");
        Assert.DoesNotContain("ABCD", MetaData.GetValue("LicenseKey", connection).TextValue);
        Assert.Equal("ABCD-EFGH-IJKL", SecureMetadata.GetValueSecure("LicenseKey", connection).TextValue);
        SecureMetadata.UpdateValueSecure("LicenseKey", connection, "", null);
        Assert.Equal("", SecureMetadata.GetValueSecure("LicenseKey", connection).TextValue);
    }

    [Fact]
    public void SecureMetadata_RejectsATamperedValue()
    {
        TestEnvironment.UseFreshDatabase();
        SecureMetadata.UpdateValueSecure("Token", null, "secret");
        var stored = MetaData.GetValue("Token").TextValue!;
        var bytes = Convert.FromBase64String(stored.Substring(stored.IndexOf(':') + 1));
        bytes[bytes.Length - 1] ^= 1;
        MetaData.UpdateValue("Token", textValue: "aes:" + Convert.ToBase64String(bytes));
        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => SecureMetadata.GetValueSecure("Token"));
    }

    [Fact] // S7
    public void ScanData_UpsertsScopesMarksUninstalledAndTracksChangelog()
    {
        TestEnvironment.UseFreshDatabase();
        var installed = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        ScanData.UpsertScanEntry("Editor", "Acme", "1.0", ScanMatchType.None, isInstalled: true, appSource: "registry", installedOn: installed);
        ScanData.UpsertScanEntry("Viewer", "Acme", "2.0", ScanMatchType.Absolute, isInstalled: true, appSource: "registry", installedOn: installed);
        ScanData.UpsertScopedScanEntry("u-0000abcd", "S-1-5-21-1", @"CORP\alice", "Notes", "Acme", "3.0", ScanMatchType.None, appSource: "registry");
        // A repeat sighting updates the row instead of adding one.
        ScanData.UpsertScanEntry("Editor", "Acme", "1.0", ScanMatchType.None, isInstalled: true, appSource: "registry", installedOn: installed);

        var all = ScanData.QueryScanEntries();
        Assert.Equal(3, all.Count);
        Assert.True(all.Single(e => e.AppName == "Viewer").IsNavigable);
        Assert.Equal("u-0000abcd", all.Single(e => e.AppName == "Notes").Scope);

        // Editor was not seen in the machine scan: closed out, due for the changelog; the user-scope row is untouched.
        var closed = ScanData.MarkUnseenAppsAsUninstalled(new List<Tuple<string, string, string>> { Tuple.Create("Viewer", "Acme", "2.0") });
        Assert.Equal(1, closed);
        var entries = ScanData.QueryScanEntries();
        Assert.False(entries.Single(e => e.AppName == "Editor").IsInstalled);
        Assert.True(entries.Single(e => e.AppName == "Notes").IsInstalled);

        var pending = ScanData.GetEntriesPendingChangelogTransmission();
        Assert.Contains(pending, e => e.AppName == "Editor");
        ScanData.MarkChangelogTransmitted(pending.Select(e => e.Id));
        Assert.Empty(ScanData.GetEntriesPendingChangelogTransmission());

        var summary = ScanData.ResetScanTableForHardResync();
        Assert.Equal(3, summary.DroppedScanEntries);
    }

    [Fact] // S8
    public void AvScanData_KeepsResultsAndScheduledScans()
    {
        TestEnvironment.UseFreshDatabase();
        var start = new DateTime(2026, 5, 1, 10, 0, 0, DateTimeKind.Utc);
        AvScanData.SaveScanResult(new AvScanResult { Type = "Quick", Status = "Completed", StartTimestamp = start, EndTimestamp = start.AddMinutes(3), Result = "Clean" });
        var history = AvScanData.GetScanHistory();
        var saved = Assert.Single(history);
        Assert.Equal(start, saved.StartTimestamp.ToUniversalTime());
        Assert.Equal(start.AddMinutes(3), saved.EndTimestamp!.Value.ToUniversalTime());

        // Two quick scans at once: the older one finishes first, each result lands on its own row.
        var older = start.AddHours(1);
        var newer = older.AddMinutes(1);
        AvScanData.SaveScanResult(new AvScanResult { Type = "Quick", Status = "Started", StartTimestamp = older });
        AvScanData.SaveScanResult(new AvScanResult { Type = "Quick", Status = "Started", StartTimestamp = newer });
        AvScanData.SaveScanResult(new AvScanResult { Type = "Quick", Status = "Completed", StartTimestamp = older, EndTimestamp = newer, Result = "Older" });
        Assert.Equal(("Completed", "Older"), AvScanData.GetScanHistory().Where(r => r.StartTimestamp.ToUniversalTime() == older).Select(r => (r.Status, r.Result)).Single());
        Assert.Equal("Started", AvScanData.GetScanHistory().Single(r => r.StartTimestamp.ToUniversalTime() == newer).Status);
        AvScanData.SaveScanResult(new AvScanResult { Type = "Quick", Status = "Completed", StartTimestamp = newer, EndTimestamp = newer.AddMinutes(2), Result = "Newer" });
        Assert.Equal(3, AvScanData.GetScanHistory().Count);
        Assert.Equal("Newer", AvScanData.GetScanHistory().Single(r => r.StartTimestamp.ToUniversalTime() == newer).Result);

        var scan = new ScheduledAvScan { Type = "Full", Frequency = "Weekly", TimeOfDay = TimeSpan.FromHours(2), Enabled = true };
        AvScanData.SaveScheduledScan(scan);
        scan.Enabled = false;
        AvScanData.SaveScheduledScan(scan);
        var scheduled = Assert.Single(AvScanData.GetScheduledScans());
        Assert.False(scheduled.Enabled);
        AvScanData.RemoveScheduledScan(scheduled.Id);
        Assert.Empty(AvScanData.GetScheduledScans());
    }

    [Fact] // S9
    public void InstrumentationData_BatchesTheDayWithinSizeAndMarksSynced()
    {
        TestEnvironment.UseFreshDatabase();
        var now = DateTime.UtcNow;
        for (var i = 0; i < 40; i++)
        {
            InstrumentationData.AddFinding("big", new { blob = new string('x', 3000), i });
        }

        var batch = InstrumentationData.BuildDailyBatchToUpload(now)!;
        Assert.Equal(now.ToString("yyyyMMdd"), batch.DayKey);
        Assert.Equal(40, batch.TotalRecords);
        Assert.True(batch.DroppedRecords > 0);
        Assert.True(System.Text.Encoding.UTF8.GetByteCount(batch.PayloadJson) <= 64 * 1024);

        InstrumentationData.MarkEntriesSynced(batch.IncludedIds, now);
        var next = InstrumentationData.BuildDailyBatchToUpload(now)!;
        Assert.Equal(40 - batch.IncludedRecords, next.TotalRecords);

        // A finding that fills the batch to the edge: the batch as sent, with its skipped count, stays within the cap.
        TestEnvironment.UseFreshDatabase();
        InstrumentationData.AddFinding("edge", new { blob = "" });
        var probe = InstrumentationData.BuildDailyBatchToUpload(now)!;
        InstrumentationData.MarkEntriesSynced(probe.IncludedIds, now);
        var room = 64 * 1024 - System.Text.Encoding.UTF8.GetByteCount(probe.PayloadJson);
        InstrumentationData.AddFinding("edge", new { blob = new string('x', room + 6) });
        InstrumentationData.AddFinding("edge", new { blob = "" });
        Assert.True(System.Text.Encoding.UTF8.GetByteCount(InstrumentationData.BuildDailyBatchToUpload(now)!.PayloadJson) <= 64 * 1024);
    }

    [Fact] // S10
    public void TelemetryInFlight_OutboxCommitsAndRestoresAfterCrash()
    {
        TestEnvironment.UseFreshDatabase();
        var a = TelemetryInFlight.Insert("app.install", null, "x", 1, "{}", null, 1);
        var b = TelemetryInFlight.Insert("app.update", null, "y", 1, "{}", null, 2);
        TelemetryInFlight.MarkInFlight(new[] { a, b });
        Assert.Equal(1, TelemetryInFlight.Commit(new[] { a }));
        var restored = TelemetryInFlight.RestoreAll();
        Assert.Equal(b, Assert.Single(restored).Id);
        Assert.Equal(1, TelemetryInFlight.Count());
        Assert.Equal(1, TelemetryInFlight.ClearAll());
    }
}
