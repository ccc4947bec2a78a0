using Microsoft.Extensions.Logging;
using SharedLib.Helpers;
using System.Diagnostics;

namespace SharedLib;

/// <summary>
/// File-based logging provider with size-based rotation. All instances of an executable share the same log file,
/// creating a historical archive across different installs/instances. Uses size-based rotation (10MB default).
/// </summary>
public class FileLoggerProvider : ILoggerProvider
{
    private readonly string _logDirectory;
    private readonly string _logFilePrefix;
    private readonly int _maxFiles;
    private readonly long _maxFileSize;
    private StreamWriter? _writer;
    private string? _currentLogFile;
    private readonly object _lock = new();

    public ILogger CreateLogger(string categoryName) => new FileLogger(categoryName, this);

    public void Dispose()
    {
        lock (_lock)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }

    internal void WriteLog(string category, LogLevel level, string message)
    {
        lock (_lock)
        {
            if (_writer == null) return;

            // Check if we need to rotate based on file size - each log file is an archive
            RotateIfNeeded();

            var logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] [{category}] {message}";
            _writer.WriteLine(logEntry);
        }
    }

    public FileLoggerProvider(int maxFiles = 5, long maxFileSize = 10485760) // Default values
    {
        _logDirectory = AppDataUtils.GetLogDirectory();

        // Ensure log directory exists
        Directory.CreateDirectory(_logDirectory);

        _logFilePrefix = GetExecutableName();
        _maxFiles = maxFiles;
        _maxFileSize = maxFileSize;

        // Set initial log file as current
        _currentLogFile = Path.Combine(_logDirectory, $"{_logFilePrefix}.log");
        _writer = new StreamWriter(new FileStream(_currentLogFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
        {
            AutoFlush = true
        };

        Console.WriteLine($"Log file: {_currentLogFile}");
    }

    private void RotateIfNeeded()
    {
        var currentFile = new FileInfo(_currentLogFile ?? "");
        if (currentFile.Exists && currentFile.Length >= _maxFileSize)
        {
            // Close current writer
            try
            {
                _writer?.Dispose();
                _writer = null;

                // Create timestamped archive copy (e.g., Extender_20260310_155500.log)
                // This preserves the full history from different installs/instances/sessions
                var archiveFile = GetUniqueArchivePath();

                // Move current file to timestamped version
                File.Move(_currentLogFile!, archiveFile);

                // Clean up old archived logs (e.g., Extender_20260220_*.log)
                // This is simple: we own the directory and log files, so we know what's safe to delete
                CleanupOldLogs();

                // Create new current file
                _writer = new StreamWriter(new FileStream(_currentLogFile!, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                {
                    AutoFlush = true
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WARN] Log rotation failed: {ex.Message}");
                // Continue with current file if rotation fails for any reason
                _writer ??= new StreamWriter(new FileStream(_currentLogFile!, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                {
                    AutoFlush = true
                };
            }
        }
    }

    // Creates a unique archive path like: Extender_20260220_155500.log
    private string GetUniqueArchivePath()
    {
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss"); // Full timestamp ensures each rotation creates a new file if needed
        var baseName = $"{_logFilePrefix}_{timestamp}";
        var archivePath = Path.Combine(_logDirectory, $"{baseName}.log");

        // If file exists (rapid successive rotations), add suffix: Extender_20260220_155500_1.log
        if (File.Exists(archivePath))
        {
            int counter = 1;
            do
            {
                archivePath = Path.Combine(_logDirectory, $"{baseName}_{counter}.log");
                counter++;
            } while (File.Exists(archivePath));
        }

        return archivePath;
    }

    // Clean up old archived logs, keeping only the most recent _maxFiles archived logs
    // This is safe since we own the directory and only delete our own archived logs (Extender_*.log pattern)
    private void CleanupOldLogs()
    {
        try
        {
            var dirInfo = new DirectoryInfo(_logDirectory);
            var oldLogs = dirInfo.GetFiles($"{_logFilePrefix}_*.log")
                                  .OrderByDescending(f => f.CreationTime)
                                  .Skip(_maxFiles - 1);  // Keep (_maxFiles - 1) old archives + 1 current log = _maxFiles total

            foreach (var oldLog in oldLogs)
            {
                try
                {
                    oldLog.Delete();
                }
                catch { /* Ignore individual file deletion failures */ }
            }
        }
        catch { /* Ignore directory listing failures - best effort cleanup */ }
    }

    private static string GetExecutableName()
    {
        // Get the process name of the executable (e.g., "Extender", "EntDBUploader")
        // This creates separate log files per application
        try
        {
            using var process = Process.GetCurrentProcess();
            return process.ProcessName;
        }
        catch
        {
            // Fallback - should never happen, but safe
            return AppDomain.CurrentDomain.FriendlyName ?? "app";
        }
    }
}

public class FileLogger(string category, FileLoggerProvider provider) : ILogger
{
    private readonly string _category = category ?? throw new ArgumentNullException(nameof(category));
    private readonly FileLoggerProvider _provider = provider ?? throw new ArgumentNullException(nameof(provider));

    public IDisposable BeginScope<TState>(TState state) => default!;

    public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Debug;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel)) return;

        var message = formatter(state, exception);
        if (exception != null)
        {
            message += $" Exception: {exception}";
        }

        _provider.WriteLog(_category, logLevel, message);
    }
}

public class LoggerAdapter<T> : ILogger<T>
{
    private readonly ILogger _innerLogger;

    public LoggerAdapter(ILogger innerLogger)
    {
        ArgumentNullException.ThrowIfNull(innerLogger);
        _innerLogger = innerLogger;
    }

    public IDisposable BeginScope<TState>(TState state) => _innerLogger.BeginScope(state) ?? NullDisposable.Instance;
    public bool IsEnabled(LogLevel logLevel) => _innerLogger.IsEnabled(logLevel);
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) => _innerLogger.Log(logLevel, eventId, state, exception, formatter);
}

internal class NullDisposable : IDisposable
{
    public static readonly IDisposable Instance = new NullDisposable();
    public void Dispose() { }
}

/// <summary>
/// Helper class for getting logging providers
/// Shared across all applications for consistent logging and diagnostics.
/// </summary>
public static class FileLoggerFactory
{
    private const bool USE_SERILOG = false;

    public static ILoggerProvider CreateFileLoggerProvider(int maxFiles = 5, long maxFileSize = 10485760)
    {
        if (maxFiles <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxFiles), "maxFiles must be greater than zero.");
        if (maxFileSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxFileSize), "maxFileSize must be greater than zero.");

        // Simple state-based rotation by size - each log file is a unique archive
        // All instances of the same executable (Extender.exe from different installs, etc.)
        // append to the same log file, creating a historical record over time
        return new FileLoggerProvider(maxFiles, maxFileSize);
    }
}
