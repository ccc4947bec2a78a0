using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace SharedLib.Database;

/// <summary>
/// Factory for database connections and initialization.
/// </summary>
public static class DatabaseFactory
{
    /// <summary>
    /// Creates a new connection to the application database.
    /// </summary>
    public static SqliteConnection CreateApplicationConnection()
    {
        return XDiagDatabase.CreateConnection();
    }

    /// <summary>
    /// Initializes the application database and ensures schema is up to date.
    /// </summary>
    public static void InitializeApplication(ILogger logger, bool isServerMode = false)
    {
        XDiagDatabase.Initialize(logger, isServerMode);
    }

    /// <summary>
    /// Configures the application database to use a test path.
    /// Must be called before any operations that create database connections.
    /// </summary>
    public static void ConfigureTestModulePath(string moduleName)
    {
        XDiagDatabase.ConfigureTestModulePath(moduleName);
    }

    /// <summary>
    /// Configures a specific database file path.
    /// </summary>
    public static void ConfigureTestPath(string testDatabasePath)
    {
        XDiagDatabase.ConfigureTestPath(testDatabasePath);
    }

    /// <summary>
    /// Resets the database to its default path.
    /// </summary>
    public static void ResetTestMode()
    {
        XDiagDatabase.ResetTestPath();
    }

    /// <summary>
    /// Checks if application database is ready for operations.
    /// </summary>
    /// <returns>True if application database has been initialized</returns>
    public static bool AreSystemsReady()
    {
        return IsApplicationDatabaseReady();
    }

    /// <summary>
    /// Begin a schema update. Always pair with EndSchemaUpdateAsync().
    /// </summary>
    public static async Task<bool> BeginSchemaUpdateAsync()
    {
        return await XDiagDatabase.BeginSchemaUpdateAsync();
    }

    /// <summary>
    /// End a schema update.
    /// </summary>
    public static Task EndSchemaUpdateAsync()
    {
        return XDiagDatabase.EndSchemaUpdateAsync();
    }

    /// <summary>
    /// Gets database statistics.
    /// </summary>
    public static DatabaseStatistics GetStatistics()
    {
        return new DatabaseStatistics
        {
            DiagDatabaseSizeMB = GetApplicationDatabaseSizeMB(),
            DiagDatabaseInitialized = IsApplicationDatabaseReady()
        };
    }

    /// <summary>
    /// Gets application database size in MB.
    /// </summary>
    public static double GetApplicationDatabaseSizeMB()
    {
        return XDiagDatabase.GetSizeMB();
    }

    /// <summary>
    /// Checks if application database is ready.
    /// </summary>
    public static bool IsApplicationDatabaseReady()
    {
        return XDiagDatabase.IsInitialized();
    }
}


public class DatabaseStatistics
{
    public double DiagDatabaseSizeMB { get; set; }
    public bool DiagDatabaseInitialized { get; set; }
}
