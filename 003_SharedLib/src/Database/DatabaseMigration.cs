using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace SharedLib.Database;

public static class DatabaseMigration
{
    public record ColumnDefinition(string Name, string Type);
    
    /// <summary>
    /// Checks if any required columns are missing from the table and adds them.
    /// </summary>
    public static void MigrateTable(
        SqliteConnection connection,
        string tableName,
        ColumnDefinition[] requiredColumns,
        ILogger? logger = null)
    {
        // Any failure, including a null column list, is logged here instead of reaching the
        // caller.
        try
        {
            // Get existing columns
            var existingColumns = GetExistingColumns(connection, tableName);
            
            // Find missing columns
            var missingColumns = requiredColumns
                .Where(col => !existingColumns.Contains(col.Name) && col.Name != "Id")
                .ToList();
            
            // Id is never added here. For example, with existing columns {id, Name} and required
            // columns [Id, NAME, Age], only Age is missing.
            if (missingColumns.Count == 0)
            {
                if (logger != null)
                    logger.LogDebug("✅ Table {Table} schema is current (no missing columns)", tableName);
                return;
            }
            
            // Add missing columns
            foreach (var column in missingColumns)
            {
                // Each column has its own try, so one failed ALTER does not stop the remaining
                // columns.
                try
                {
                    using var cmd = connection.CreateCommand();
                    // Inner double quotes are doubled inside the quoted identifiers. The Type text
                    // goes in unquoted, so it can carry extra clauses such as a DEFAULT.
                    cmd.CommandText = $"ALTER TABLE \"{tableName.Replace("\"", "\"\"")}\" ADD COLUMN \"{column.Name.Replace("\"", "\"\"")}\" {column.Type};";
                    cmd.ExecuteNonQuery();
                    
                    if (logger != null)
                        logger.LogInformation("✅ Migrated {Table}: Added column {Column}", tableName, column.Name);
                }
                catch (SqliteException ex)
                {
                    if (logger != null)
                        logger.LogError(ex, "⚠️ Error adding column {Column} to {Table}", column.Name, tableName);
                }
            }
        }
        catch (Exception ex)
        {
            if (logger != null)
                logger.LogError(ex, "⚠️ Error migrating table {Table}", tableName);
        }
    }
    
    private static HashSet<string> GetExistingColumns(SqliteConnection connection, string tableName)
    {
        // Case-insensitive, matching how SQLite compares identifiers.
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        
        try
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT name FROM pragma_table_info($table);";
            cmd.Parameters.AddWithValue("$table", tableName);
            
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var columnName = reader["name"]?.ToString();
                if (!string.IsNullOrEmpty(columnName))
                    columns.Add(columnName);
            }
        }
        catch (Exception)
        {
            // Table might not exist yet
        }
        
        return columns;
    }
    
    public static bool TableExists(SqliteConnection connection, string tableName)
    {
        try
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$name;";
            cmd.Parameters.AddWithValue("$name", tableName);
            
            var result = cmd.ExecuteScalar();
            // A count above zero means the table exists. Any error reports false.
            return result != null && (long)result > 0;
        }
        catch
        {
            return false;
        }
    }
}
