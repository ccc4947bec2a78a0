using System;
using System.Collections.Generic;

namespace SharedLib.Network;

/// <summary>
/// Result of an HTTP request.
/// </summary>
public class NetworkResult
{
    /// <summary>Whether the request succeeded.</summary>
    public bool Success { get; set; }

    /// <summary>HTTP status code.</summary>
    public int StatusCode { get; set; }

    /// <summary>Response body as string (for text responses).</summary>
    public string? ResponseBody { get; set; }

    /// <summary>Response body as bytes (for binary responses).</summary>
    public byte[]? ResponseBytes { get; set; }

    /// <summary>Error message if request failed.</summary>
    public string? Error { get; set; }

    /// <summary>Response headers.</summary>
    public Dictionary<string, string> Headers { get; set; } = new();

    /// <summary>Bytes sent in request.</summary>
    public long BytesSent { get; set; }

    /// <summary>Bytes received in response.</summary>
    public long BytesReceived { get; set; }

    /// <summary>Final URI after redirects.</summary>
    public string? FinalUri { get; set; }
}

/// <summary>
/// Network usage statistics tracking.
/// </summary>
public class NetworkUsageStats
{
    /// <summary>Total bytes sent across all requests.</summary>
    public long TotalBytesSent { get; set; }

    /// <summary>Total bytes received across all responses.</summary>
    public long TotalBytesReceived { get; set; }

    /// <summary>Total number of requests made.</summary>
    public int TotalRequests { get; set; }

    /// <summary>Total number of failed requests.</summary>
    public int TotalFailures { get; set; }

    /// <summary>Start time for statistics window.</summary>
    public DateTime StartTime { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Network traffic aggregation over a sample window.
/// </summary>
public class NetworkSampleAggregate
{
    /// <summary>Total bytes sent in sample window.</summary>
    public long TotalBytesSent { get; set; }

    /// <summary>Total bytes received in sample window.</summary>
    public long TotalBytesReceived { get; set; }

    /// <summary>Number of requests in sample window.</summary>
    public int TotalRequests { get; set; }

    /// <summary>Number of failed requests in sample window.</summary>
    public int TotalFailures { get; set; }

    /// <summary>Start time of sample window.</summary>
    public DateTime WindowStart { get; set; }

    /// <summary>End time of sample window.</summary>
    public DateTime WindowEnd { get; set; }
}
