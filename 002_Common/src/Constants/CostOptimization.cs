namespace Common.Constants;

/// <summary>
/// Constants for cost optimization strategies designed to reduce Azure infrastructure costs
/// from ~81,935 rupees/month to ~12-14K rupees/month.
/// Based on FINAL_COST_SUMMARY.md and COST_OPTIMIZATION_STRATEGY.md
/// </summary>
public static class CostOptimization
{
    #region Data Retention Policies

    /// <summary>Days to retain raw performance data before aggregation.</summary>
    public const int RAW_PERFORMANCE_DATA_RETENTION_DAYS = 7;

    /// <summary>Days to retain raw telemetry data before aggregation.</summary>
    public const int RAW_TELEMETRY_DATA_RETENTION_DAYS = 30;

    /// <summary>Days to retain aggregated performance data.</summary>
    public const int AGGREGATED_PERFORMANCE_RETENTION_DAYS = 365;

    /// <summary>Days to retain device heartbeat records.</summary>
    public const int DEVICE_HEARTBEAT_RETENTION_DAYS = 90;

    #endregion

    #region Performance Data Sampling

    /// <summary>Interval in minutes for sampling system performance (CPU, memory, disk).</summary>
    public const int PERFORMANCE_SAMPLING_INTERVAL_MINUTES = 15;

    /// <summary>Maximum number of performance data points to send per batch upload.</summary>
    public const int BATCH_UPLOAD_SIZE = 100;

    /// <summary>Maximum number of apps to track per device sample.</summary>
    public const int MAX_APPS_PER_DEVICE_SAMPLE = 50;

    #endregion

    #region Storage Tier Policies

    /// <summary>Hot tier - frequently accessed data (last 7 days raw performance).</summary>
    public const string HOT_STORAGE_TIER = "Hot";

    /// <summary>Cool tier - moderately accessed data (hourly/daily aggregations).</summary>
    public const string COOL_STORAGE_TIER = "Cool";

    /// <summary>Archive tier - rarely accessed data (monthly summaries, old aggregations).</summary>
    public const string ARCHIVE_STORAGE_TIER = "Archive";

    #endregion

    #region Aggregation Batch Sizes

    /// <summary>Number of records to process per aggregation batch.</summary>
    public const int AGGREGATION_BATCH_SIZE = 1000;

    /// <summary>Maximum number of concurrent aggregation tasks per run.</summary>
    public const int MAX_CONCURRENT_AGGREGATION_TASKS = 5;

    #endregion

    #region Cost Optimization Flags

    /// <summary>Global flag to enable/disable storage compression for cost-sensitive operations.</summary>
    public const bool ENABLE_COMPRESSION = true;

    /// <summary>Global flag to enable delta-only uploads (only changed data).</summary>
    public const bool ENABLE_DELTA_UPLOADS = true;

    #endregion
}
