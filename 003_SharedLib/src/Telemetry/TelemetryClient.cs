/*
 * Buffers telemetry entities in three in-memory lists. On FlushAsync it refreshes the heartbeat to
 * get SAS configuration, falls back to configuration persisted in MetaData when the heartbeat's is
 * missing or expired, and uploads only the performance list. App and install entities are logged
 * as blocked, never sent. All three lists are cleared after each flush attempt that gets past the
 * refresh, so queued items are attempted at most once. The outcome of the flush is then written
 * back into MetaData.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SharedLib.Database;
using SharedLib.DataTables.Diag;
using SharedLib.Helpers;

namespace SharedLib.Telemetry;

public interface ITelemetryClient
{
    /// <summary>Currently cached SAS/ingest configuration (may be null before first refresh).</summary>
    HeartbeatResponse.ConfigBlob? CurrentConfig { get; }

    void AddAppEntities(IEnumerable<object> items);
    void AddPerfEntities(IEnumerable<object> items);
    void AddInstallEntities(IEnumerable<object> items);

    Task<TelemetrySendResult> FlushAsync(string orgId, string deviceId, string clientVersion, CancellationToken ct = default);
}

/// <summary>
/// Per-category upload counts; App and Install are always 0 because FlushAsync only ever assigns
/// the performance count.
/// </summary>
public sealed record TelemetrySendResult(int App, int Perf, int Install);

public sealed class TelemetryClient : ITelemetryClient
{
    private readonly ILogger _logger;
    private readonly HeartbeatClient _heartbeat;
    private readonly AzureTableUploader _tableUploader;

    private readonly List<object> _app = new();
    private readonly List<object> _perf = new();
    private readonly List<object> _install = new();

    public TelemetryClient(
        ILogger logger,
        IApiEndpointProvider apiProvider)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(apiProvider);

        _logger = logger;
        _heartbeat = new HeartbeatClient(logger, apiProvider, null);
        _tableUploader = new AzureTableUploader(logger);
    }

    /// <summary>
    /// Shows the last heartbeat result only, never the persisted fallback that FlushAsync may use
    /// locally.
    /// </summary>
    public HeartbeatResponse.ConfigBlob? CurrentConfig => _heartbeat.CurrentConfig;

    public void AddAppEntities(IEnumerable<object> items) => _app.AddRange(items);
    public void AddPerfEntities(IEnumerable<object> items) => _perf.AddRange(items);
    public void AddInstallEntities(IEnumerable<object> items) => _install.AddRange(items);

    public async Task<TelemetrySendResult> FlushAsync(
        string orgId,
        string deviceId,
        string clientVersion,
        CancellationToken ct = default)
    {
        // If the refresh throws, the exception leaves FlushAsync before the try block, so buffered
        // entities stay queued and no flush result is stored.
        await _heartbeat.RefreshAsync(orgId, deviceId, clientVersion, ct);

        // Get config and check if it's valid
        var cfg = _heartbeat.CurrentConfig;
        // Configuration counts as unusable when it is missing or its expiry has passed;
        // configuration without an expiry is kept as it is.
        if (cfg is null || 
          (cfg.SasExpiryUtc.HasValue && DateTimeOffset.UtcNow >= cfg.SasExpiryUtc.Value))
        {
            // Try to load from database as fallback
            var persistedConfig = LoadPersistedConfig();
            // The fallback replaces cfg only when the persisted configuration is itself unexpired
            // or has no expiry; otherwise cfg keeps its earlier value, which may be null.
            if (persistedConfig is not null && 
            (!persistedConfig.SasExpiryUtc.HasValue || DateTimeOffset.UtcNow < persistedConfig.SasExpiryUtc.Value))
            {
                cfg = persistedConfig;
   _logger.LogInformation("[TelemetryClient] Using persisted telemetry config from MetaData (fallback)");
            }
        }

        int appSent = 0, perfSent = 0, installSent = 0;
 var uploadErrors = new List<string>();

        try
        {
            // Ingest mode - MVP: only direct mode via table SAS
            try
            {
            if (_perf.Count > 0)
            {
         // A missing performance SAS string skips the batch but still records an error, so the
         // flush is stored as unsuccessful.
         if (!string.IsNullOrWhiteSpace(cfg?.Sas.Performance))
       {
            // The count returned here is the only non-zero figure FlushAsync can report.
            perfSent = await _tableUploader.UploadBatchAsync(_perf, cfg.Sas.Performance, ct);
  }
    else
    {
          uploadErrors.Add("Performance telemetry skipped: No SAS URL available");
    _logger.LogWarning("[TelemetryClient] Performance telemetry skipped: No SAS URL available");
       }
     }
            }
            catch (Exception ex)
            {
                // Catching here lets the legacy checks and the metadata write still run; the
                // performance batch is then dropped by the finally block.
                uploadErrors.Add("Perf table upload failed: " + ex.Message);
                _logger.LogError(ex, "[TelemetryClient] Perf table upload failed");
            }

     // Legacy raw telemetry is intentionally no longer producible in the client.
     // If legacy entities remain queued, we log them as blocked rather than sending.
     if (_app.Count > 0)
     {
        // Queued app entities produce an error entry without being sent, which also marks the
        // stored flush as unsuccessful.
        uploadErrors.Add("Legacy app telemetry blocked in new model (use signals pipeline)");
       _logger.LogWarning("[TelemetryClient] Legacy app telemetry blocked in new model (use signals pipeline)");
     }

    if (_install.Count > 0)
     {
          uploadErrors.Add("Legacy machine telemetry blocked in new model (use signals pipeline)");
           _logger.LogWarning("[TelemetryClient] Legacy machine telemetry blocked in new model (use signals pipeline)");
        }
   }
        finally
        {
     // Clear so failed batches don't duplicate
   _app.Clear();
  // Clearing happens on every path through the try, including a rejected upload, so a batch is
  // never resent on the next flush.
  _perf.Clear();
     _install.Clear();
        }

  // Store flush results in metadata regardless of success/failure
      StoreTelemetryFlushResult(appSent, perfSent, installSent, uploadErrors);

        // The returned counts match what was just written to MetaData.
        return new TelemetrySendResult(appSent, perfSent, installSent);
    }

    /// <summary>
    /// Load telemetry config from database MetaData as fallback when heartbeat fails
  /// </summary>
  private static HeartbeatResponse.ConfigBlob? LoadPersistedConfig()
 {
   // Any database or lookup failure gives null, which the caller treats the same as having no
   // persisted configuration.
   try
    {
      using var conn = DatabaseFactory.CreateApplicationConnection();
      
       var ingestMode = MetaData.GetValue("Telemetry_IngestMode", conn).TextValue;
  var perfSas = MetaData.GetValue("Telemetry_Sas_Performance", conn).TextValue;    
    var signalsSas = MetaData.GetValue("Telemetry_Sas_Signals", conn).TextValue;
var expiryUtcStr = MetaData.GetValue("Telemetry_Sas_ExpiryUtc", conn).TextValue;
      // Either SAS string on its own is enough to build a configuration; null comes back only when
      // both are blank.
      if (string.IsNullOrWhiteSpace(signalsSas) && string.IsNullOrWhiteSpace(perfSas))
            {
     return null; // No persisted config
   }

          DateTimeOffset? expiryUtc = null;
      // A blank or unparseable expiry leaves SasExpiryUtc null, which FlushAsync treats as never
      // expiring.
      if (DateTimeOffset.TryParse(expiryUtcStr, out var expiry))
   {
           expiryUtc = expiry;
}

   return new HeartbeatResponse.ConfigBlob
      {
           IngestMode = string.IsNullOrWhiteSpace(ingestMode) ? null : ingestMode,
            SasExpiryUtc = expiryUtc,
     Sas = new HeartbeatResponse.SasBundle
  {
         Performance = perfSas,
              Signals = signalsSas
        }
            };
        }
  catch
 {
     return null;
 }
    }

    /// <summary>
    /// Store telemetry flush results in metadata for heartbeat reporting
  /// </summary>
    private void StoreTelemetryFlushResult(int appSent, int perfSent, int installSent, List<string> errors)
 {
 // Failures are logged, not thrown, so a metadata problem never changes FlushAsync's result.
 try
  {
 using var conn = DatabaseFactory.CreateApplicationConnection();
       
  var timestamp = DateTimeOffset.UtcNow;
   // Because app and install counts are always 0, this total equals the performance count.
   var totalSent = appSent + perfSent + installSent;
      var hasErrors = errors.Count > 0;

       MetaData.UpdateValue("Telemetry_LastFlush_Timestamp", conn, textValue: DateTimeText.FormatUtc(timestamp.UtcDateTime)); 
 MetaData.UpdateValue("Telemetry_LastFlush_TotalSent", conn, intValue: totalSent);
         // Success is 1 only when the error list is empty; a skipped SAS or blocked legacy
         // entities give 0 even if the performance upload worked.
         MetaData.UpdateValue("Telemetry_LastFlush_Success", conn, intValue: hasErrors ? 0 : 1);
    MetaData.UpdateValue("Telemetry_LastFlush_AppSent", conn, intValue: appSent);
    MetaData.UpdateValue("Telemetry_LastFlush_PerfSent", conn, intValue: perfSent);
   MetaData.UpdateValue("Telemetry_LastFlush_InstallSent", conn, intValue: installSent);

         if (hasErrors)
            {
   // For example, errors "A" and "B" are stored as "A; B" with ErrorCount 2.
   var errorSummary = string.Join("; ", errors);
     MetaData.UpdateValue("Telemetry_LastFlush_Errors", conn, textValue: errorSummary);
 MetaData.UpdateValue("Telemetry_LastFlush_ErrorCount", conn, intValue: errors.Count);
 }
 else
   {
    MetaData.UpdateValue("Telemetry_LastFlush_Errors", conn, textValue: ""); // Clear previous errors
    MetaData.UpdateValue("Telemetry_LastFlush_ErrorCount", conn, intValue: 0);
   }

    _logger.LogDebug("[TelemetryClient] Stored flush results in metadata: TotalSent={TotalSent}, Errors={ErrorCount}", 
       totalSent, errors.Count);
        }
  catch (Exception ex)
  {
     _logger.LogError(ex, "[TelemetryClient] Failed to store flush results in metadata");
        }
 }
}
