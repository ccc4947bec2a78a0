/*
 * Measures this process's own CPU share and private memory every five seconds on a background
 * task. About every sixty seconds it folds the collected samples, together with the change in
 * NetworkManager's cumulative usage counters, into one aggregate raised through OnAggregateReady.
 * The constructor records the CPU-time baseline and starts the loop immediately. Dispose cancels
 * the loop and waits briefly for it. The sample list, the CPU and clock baselines and the network
 * baseline carry state from one loop iteration to the next.
 */
using System.Diagnostics;
using SharedLib.Network;

namespace SharedLib.Telemetry;

/// <summary>
/// Raw sample captured every 5 seconds
/// </summary>
public class ProcessSampleRaw
{
    public string ProcessName { get; set; } = string.Empty;
    public int PID { get; set; }
    public double CPUPercent { get; set; }
    public long MemoryMB { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    
    // Network metrics
    public long? NetworkBytesSent { get; set; }
    public long? NetworkBytesReceived { get; set; }
    public int? NetworkRequests { get; set; }
    public int? NetworkFailures { get; set; }
}

/// <summary>
/// Aggregated sample over 60 seconds per process
/// </summary>
public class ProcessSampleAggregate
{
    public string ProcessName { get; set; } = string.Empty;
    public int PID { get; set; }
    public double CpuMin { get; set; }
    public double CpuMax { get; set; }
    public double CpuAvg { get; set; }
    public long MemMinMB { get; set; }
    public long MemMaxMB { get; set; }
    public long MemAvgMB { get; set; }
    public int SampleCount { get; set; }
    public DateTime WindowStart { get; set; }
    public DateTime WindowEnd { get; set; }
    
    // Network usage for this time window
    public long NetworkBytesSent { get; set; }
    public long NetworkBytesReceived { get; set; }
    public int NetworkRequests { get; set; }
    public int NetworkFailures { get; set; }
}

/// <summary>
/// Process sampler that runs in background thread
/// Samples every 5 seconds, aggregates every 60 seconds
/// </summary>
public class ProcessSampler : IDisposable
{
    private readonly Process _proc;
    private readonly int _cpuCount;
    private readonly CancellationTokenSource _cts;
    private Task? _samplingTask;
    /// <summary>
    /// Cumulative processor time and wall-clock time at the previous sample; the next sample's CPU
    /// delta is measured against them.
    /// </summary>
    private TimeSpan _lastCpuTime;
    private DateTime _lastSampleTime;
    
    // Network tracking
    private NetworkUsageStats? _lastNetworkStats;

    // Raw samples for current window
    private readonly List<ProcessSampleRaw> _samples = new();

    // Callback for when aggregate is ready
    public event Action<ProcessSampleAggregate>? OnAggregateReady;
    
  /// <summary>
  /// The linked source stops the loop when either the caller's token or Dispose cancels. The first
  /// aggregate follows about a minute after construction.
  /// </summary>
  public ProcessSampler(CancellationToken cancellationToken)
  {
    _proc = Process.GetCurrentProcess();
     _cpuCount = Environment.ProcessorCount;
       _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    
   // Initialize CPU tracking
     _lastCpuTime = _proc.TotalProcessorTime;
    _lastSampleTime = DateTime.UtcNow;
      
  // Start background sampling task
  _samplingTask = Task.Run(() => SamplingLoop(_cts.Token));
    }

    private async Task SamplingLoop(CancellationToken ct)
  {
     // The window start and the network baseline are taken before the first sample, so the first
     // window's network delta covers everything since the loop began.
     var windowStart = DateTime.UtcNow;
 
        // Initialize network baseline
   _lastNetworkStats = NetworkManager.GetUsageStats();

        while (!ct.IsCancellationRequested)
        {
       var now = DateTime.UtcNow;
        // Process caches its property values, so without Refresh the CPU time and memory would
        // keep their first-read values.
        _proc.Refresh();
        
      // Get current CPU time
       var currentCpuTime = _proc.TotalProcessorTime;
                var cpuDelta = (currentCpuTime - _lastCpuTime).TotalMilliseconds;
   var timeDelta = (now - _lastSampleTime).TotalMilliseconds;
  
         // Calculate CPU percentage
    double cpuPercent = 0;
    if (timeDelta > 0)
       {
    // Dividing by core count scales the reading to the whole machine; for example, 2000 ms of CPU
    // over 5000 ms on 4 cores gives 2000/(5000*4)*100 = 10%.
    cpuPercent = (cpuDelta / (timeDelta * _cpuCount)) * 100.0;
}
                // Caps any reading above 100 at 100.
                cpuPercent = Math.Min(cpuPercent, 100);
 
    // Get memory usage
   var memMB = _proc.PrivateMemorySize64 / (1024.0 * 1024.0);
        
    // Store raw sample
     _samples.Add(new ProcessSampleRaw
        {
        ProcessName = _proc.ProcessName,
                        PID = _proc.Id,
     CPUPercent = cpuPercent,
MemoryMB = (long)memMB,
     Timestamp = now
              });

    // Update for next iteration
         _lastCpuTime = currentCpuTime;
          _lastSampleTime = now;

    // Check if it's time to aggregate (every 60 seconds)
    var elapsed = now - windowStart;
            // A window closes on the first sample taken at or after 60 seconds, so it can run past
            // 60 seconds by up to one sleep plus sampling time.
            if (elapsed.TotalSeconds >= 60)
{
         if (_samples.Count > 0 && _lastNetworkStats != null)
       {
        // Get current network stats
var currentNetworkStats = NetworkManager.GetUsageStats();
         
   // The network fields are differences of cumulative totals; for example, 10,000 sent bytes at
   // the baseline and 12,500 now gives 2,500 for this window.
   var aggregate = new ProcessSampleAggregate
       {
   ProcessName = _proc.ProcessName,
  PID = _proc.Id,
 CpuMin = _samples.Min(s => s.CPUPercent),
                CpuMax = _samples.Max(s => s.CPUPercent),
              CpuAvg = _samples.Average(s => s.CPUPercent),
     MemMinMB = _samples.Min(s => s.MemoryMB),
       MemMaxMB = _samples.Max(s => s.MemoryMB),
      MemAvgMB = (long)_samples.Average(s => s.MemoryMB),
      SampleCount = _samples.Count,
  WindowStart = windowStart,
  WindowEnd = now,
        
        // Calculate network usage delta
         NetworkBytesSent = currentNetworkStats.TotalBytesSent - _lastNetworkStats.TotalBytesSent,
              NetworkBytesReceived = currentNetworkStats.TotalBytesReceived - _lastNetworkStats.TotalBytesReceived,
            NetworkRequests = currentNetworkStats.TotalRequests - _lastNetworkStats.TotalRequests,
   NetworkFailures = currentNetworkStats.TotalFailures - _lastNetworkStats.TotalFailures
    };

    // The handler runs on the sampling task itself, so a slow handler delays the next sample.
    OnAggregateReady?.Invoke(aggregate);
          // Clearing the samples and advancing the network baseline after the callback makes the
          // next window start from zero.
          _samples.Clear();
     _lastNetworkStats = currentNetworkStats;
       }

      // The window restarts even when no aggregate was raised.
      windowStart = now;
  }

    // Sample every 5 seconds
          try
    {
      // Cancellation during the delay ends the loop through the catch instead of faulting the
      // task.
      await Task.Delay(TimeSpan.FromSeconds(5), ct);
   }
        catch (OperationCanceledException)
    {
    break;
 }
   }
    }

    public void Dispose()
    {
        _cts.Cancel();
  // Waits at most five seconds for the loop to see the cancellation before the token source is
  // disposed.
  _samplingTask?.Wait(TimeSpan.FromSeconds(5));
   _cts.Dispose();
    }
}
