namespace Common.Constants;

/// <summary>
/// Constants for client-side pre-computation to optimize API costs.
/// Based on CLIENT_SIDE_OPTIMIZATION_SUMMARY.md
/// </summary>
public static class ClientSideOptimizations
{
    #region Client-Side Aggregation

    /// <summary>Enable client-side aggregation before sending to API.</summary>
    public const bool ENABLE_CLIENT_SIDE_AGGREGATION = true;

    /// <summary>Aggregation window in minutes (bundle telemetry over this period).</summary>
    public const int CLIENT_AGGREGATION_WINDOW_MINUTES = 15;

    /// <summary>Maximum events per aggregated batch.</summary>
    public const int CLIENT_BATCH_SIZE = 10;

    #endregion

    #region Delta Tracking

    /// <summary>Minimum CPU change to report (percent).</summary>
    public const double CPU_CHANGE_THRESHOLD = 5.0;

    /// <summary>Minimum memory change to report (MB).</summary>
    public const double MEMORY_CHANGE_THRESHOLD = 50.0;

    /// <summary>Enable delta-only reporting (skip unchanged values).</summary>
    public const bool ENABLE_DELTA_COMPRESSION = true;

    #endregion

    #region Sampling Intelligence

    /// <summary>Enable adaptive sampling based on device activity.</summary>
    public const bool ENABLE_ADAPTIVE_SAMPLING = true;

    /// <summary>Threshold in minutes to consider device idle.</summary>
    public const int IDLE_DETECTION_THRESHOLD_MINUTES = 30;

    /// <summary>Sampling interval when device is active (minutes).</summary>
    public const int ACTIVE_SAMPLING_INTERVAL_MINUTES = 5;

    /// <summary>Sampling interval when device is idle (minutes).</summary>
    public const int IDLE_SAMPLING_INTERVAL_MINUTES = 60;

    #endregion

    #region Cache-Before-Call

    /// <summary>Client-side cache duration for license validation (hours).</summary>
    public const int CLIENT_LICENSE_CACHE_HOURS = 24;

    /// <summary>Client-side cache duration for configuration (hours).</summary>
    public const int CLIENT_CONFIG_CACHE_HOURS = 6;

    /// <summary>Client-side cache duration for device heartbeat (minutes).</summary>
    public const int CLIENT_HEARTBEAT_CACHE_MINUTES = 30;

    #endregion

    #region Payload Compression

    /// <summary>Enable gzip compression for telemetry payloads.</summary>
    public const bool ENABLE_GZIP_COMPRESSION = true;

    /// <summary>Minimum payload size to trigger compression (bytes).</summary>
    public const int COMPRESSION_THRESHOLD_BYTES = 1024;

    #endregion

    #region Software Inventory

    /// <summary>Enable app deduplication (send unique apps only).</summary>
    public const bool ENABLE_APP_DEDUPLICATION = true;

    /// <summary>Enable process deduplication (send unique processes only).</summary>
    public const bool ENABLE_PROCESS_DEDUPLICATION = true;

    #endregion
}
