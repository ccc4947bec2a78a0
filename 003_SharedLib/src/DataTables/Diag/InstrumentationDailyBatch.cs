using System.Collections.Generic;

namespace SharedLib.DataTables.Diag;

/// <summary>
/// One UTC day worth of instrumentation rows, serialised for upload as a single
/// capped <c>sdk_instrumentation_results_file</c>.
/// </summary>
public sealed class InstrumentationDailyBatch
{
    /// <summary>UTC <c>yyyy-MM-dd</c> key — also the identifier stored on the blob row.</summary>
    public string DayKey { get; init; } = string.Empty;

    /// <summary>JSON array of the projected rows, ready to wrap in a blob.</summary>
    public string PayloadJson { get; init; } = string.Empty;

    /// <summary>Row ids the caller must delete once the server acknowledges the POST.</summary>
    public List<long> IncludedIds { get; init; } = [];

    /// <summary>Rows read from the queue for this day (before the <c>maxRows</c> cap).</summary>
    public int TotalRecords { get; init; }

    /// <summary>Rows actually serialised into <see cref="PayloadJson"/> — same as
    /// <c>IncludedIds.Count</c>, kept as a property for call-site clarity.</summary>
    public int IncludedRecords => IncludedIds.Count;

    /// <summary>Rows beyond the cap this call — left in the queue for a later drain.</summary>
    public int DroppedRecords => System.Math.Max(0, TotalRecords - IncludedRecords);
}
