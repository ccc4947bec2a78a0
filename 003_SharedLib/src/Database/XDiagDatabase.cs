using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using SharedLib.DataTables.Diag;
using SharedLib.Helpers;

namespace SharedLib.Database;

/// <summary>
/// The application's one SQLite database file, under <see cref="AppDataUtils.GetDataDirectory"/>.
/// Tests point it at a file of their own.
/// </summary>
public static class XDiagDatabase
{
    private const string DatabaseFileName = "BrateTia.db";

    private static readonly SemaphoreSlim SchemaUpdateGate = new(1, 1);
    private static string? _testPath;
    private static volatile bool _initialized;

    public static string DatabasePath => _testPath ?? Path.Combine(AppDataUtils.GetDataDirectory(), DatabaseFileName);

    /// <summary>Returns an open connection to the database file.</summary>
    public static SqliteConnection CreateConnection()
    {
        var path = DatabasePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            DefaultTimeout = 30,
        }.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>Creates every table and migrates older schemas to the current columns.</summary>
    public static void Initialize(ILogger logger, bool isServerMode = false)
    {
        using var connection = CreateConnection();
        logger.LogInformation("Initializing application database at {Path}", DatabasePath);

        // A server hosting this library is not the device, so it records no OS metadata.
        MetaData.InitAndLoadData(logger, connection, skipOSVersion: isServerMode);
        // An older ScanTable gains its scope columns before CreateScanTable indexes them.
        if (DatabaseMigration.TableExists(connection, "ScanTable"))
        {
            ScanData.MigrateScanTable(connection, logger);
        }

        ScanData.CreateScanTable(connection, logger);
        AvScanData.CreateAvScanTable(connection, logger);
        AvScanData.MigrateAvScanTables(connection, logger);
        InstrumentationData.CreateInstrumentationTable(connection, logger);
        TelemetryInFlight.CreateTable(connection, logger);

        _initialized = true;
        logger.LogInformation("Application database ready.");
    }

    public static bool IsInitialized() => _initialized;

    /// <summary>Uses a database file of its own for one test module, under the temp folder.</summary>
    public static void ConfigureTestModulePath(string moduleName) =>
        ConfigureTestPath(Path.Combine(Path.GetTempPath(), "BrateTia-tests", moduleName, DatabaseFileName));

    public static void ConfigureTestPath(string testDatabasePath)
    {
        _testPath = testDatabasePath;
        _initialized = false;
    }

    public static void ResetTestPath()
    {
        _testPath = null;
        _initialized = false;
    }

    /// <summary>Waits for the one schema update slot; true once it is held.</summary>
    public static Task<bool> BeginSchemaUpdateAsync() => SchemaUpdateGate.WaitAsync(TimeSpan.FromSeconds(30));

    public static Task EndSchemaUpdateAsync()
    {
        SchemaUpdateGate.Release();
        return Task.CompletedTask;
    }

    public static double GetSizeMB()
    {
        var file = new FileInfo(DatabasePath);
        return file.Exists ? file.Length / (1024.0 * 1024.0) : 0;
    }
}
