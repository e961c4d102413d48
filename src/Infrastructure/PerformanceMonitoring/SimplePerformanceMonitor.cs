/*
 * Runs a background loop that, every MonitoringInterval, reads this process's working set, private
 * memory, thread count and GC counts, and logs them. It logs warnings when memory, thread count or
 * Gen2 growth go past the limits in SimplePerformanceOptions. When the working set passes
 * ForceGCThresholdMB, it forces a full blocking collection. _previousGcGen2 is the only state kept
 * between passes.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Diagnostics;

namespace CustomSharedLib.Infrastructure.PerformanceMonitoring;

/// <summary>
/// Simple memory, thread and GC monitoring service that logs performance metrics during application runtime.
/// </summary>
public class SimplePerformanceMonitor : BackgroundService
{
    private readonly ILogger<SimplePerformanceMonitor> _logger;
    private readonly SimplePerformanceOptions _options;
    private readonly Process _currentProcess;
    /// <summary>
    /// Null until the first pass ends, which skips the Gen2 check on that pass; after that it holds
    /// the previous total Gen2 count.
    /// </summary>
    private int? _previousGcGen2;

    public SimplePerformanceMonitor(ILogger<SimplePerformanceMonitor> logger, IOptions<SimplePerformanceOptions> options)
    {
        _logger = logger;
        _options = options.Value;
        _currentProcess = Process.GetCurrentProcess();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Simple Performance Monitor started - monitoring CPU and memory usage");

        // MonitorPerformance catches its own errors, so the error branch here sees only exceptions
        // from outside it, and cancellation ends the loop.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await MonitorPerformance();
                await Task.Delay(_options.MonitoringInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in performance monitoring");
                await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
            }
        }

        _logger.LogInformation("Simple Performance Monitor stopped");
    }

    /// <summary>
    /// Monitors current memory, thread and GC usage and logs the metrics.
    /// </summary>
    private async Task MonitorPerformance()
    {
        try
        {
            // Memory metrics - Current usage
            _currentProcess.Refresh();
            // The Refresh just above is needed because Process caches these values. Integer
            // division truncates, e.g. 2,147,483,647 bytes gives 2047 MB.
            var workingSetMB = _currentProcess.WorkingSet64 / 1024 / 1024;
            var privateMemoryMB = _currentProcess.PrivateMemorySize64 / 1024 / 1024;

            // Thread count
            var threadCount = _currentProcess.Threads.Count;

            // GC metrics
            var gcGen0 = GC.CollectionCount(0);
            var gcGen1 = GC.CollectionCount(1);
            var gcGen2 = GC.CollectionCount(2);
            var totalManagedMB = GC.GetTotalMemory(false) / 1024 / 1024;

            // Log performance metrics
            _logger.LogInformation(
                "Performance Metrics - Working Set: {WorkingSetMB}MB, Private Memory: {PrivateMemoryMB}MB, " +
                "Threads: {ThreadCount}, GC Collections - Gen0: {Gen0}, Gen1: {Gen1}, Gen2: {Gen2}, " +
                "Total Managed Memory: {TotalMemoryMB}MB",
                workingSetMB, privateMemoryMB, threadCount,
                gcGen0, gcGen1, gcGen2, totalManagedMB);

            // Performance alerts
            var alerts = new List<string>();

            // The alert and forced-collection limits are both compared with the working set, not
            // the managed heap. With the defaults, alerts start above 1024 MB and forced
            // collection above 2048 MB.
            if (workingSetMB > _options.MemoryAlertThresholdMB)
            {
                alerts.Add($"High memory usage: {workingSetMB}MB (threshold: {_options.MemoryAlertThresholdMB}MB)");
            }

            if (threadCount > _options.ThreadCountThreshold)
            {
                alerts.Add($"High thread count: {threadCount} (threshold: {_options.ThreadCountThreshold})");
            }

            // Check for GC pressure
            if (_previousGcGen2.HasValue)
            {
                // Example: a Gen2 count rising from 10 to 17 between passes gives 7, which is
                // above the default 5, so an alert is added.
                var gcDifference = gcGen2 - _previousGcGen2.Value;
                if (gcDifference > _options.GCPressureThreshold)
                {
                    alerts.Add($"High GC pressure: {gcDifference} Gen2 collections since last check");
                }
            }
            // Saved after the check so that the next pass measures only its own interval.
            _previousGcGen2 = gcGen2;

            // Log alerts
            foreach (var alert in alerts)
            {
                _logger.LogWarning("Performance Alert: {Alert}", alert);
            }

            // Force garbage collection if memory usage is very high
            if (workingSetMB > _options.ForceGCThresholdMB)
            {
                _logger.LogInformation("Forcing garbage collection due to high memory usage");
                // The first collection queues finalizers, the wait lets them run, and the second
                // collection reclaims objects those finalizers released. The figures logged above
                // were read before this collection.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error collecting performance metrics");
        }

        // Only gives the method an awaited point; all the work above runs synchronously.
        await Task.CompletedTask;
    }

    public override void Dispose()
    {
        _currentProcess?.Dispose();
        base.Dispose();
    }
}

/// <summary>
/// Configuration options for the simple performance monitor.
/// </summary>
public class SimplePerformanceOptions
{
    /// <summary>
    /// The delay after each pass, so the time the pass takes is added to it.
    /// </summary>
    public TimeSpan MonitoringInterval { get; set; } = TimeSpan.FromMinutes(2);
    public long MemoryAlertThresholdMB { get; set; } = 1024; // 1GB
    public int ThreadCountThreshold { get; set; } = 100;
    /// <summary>
    /// Compared with the growth in Gen2 count between two consecutive passes, and skipped on the
    /// first pass.
    /// </summary>
    public int GCPressureThreshold { get; set; } = 5; // Gen2 collections per monitoring period
    public long ForceGCThresholdMB { get; set; } = 2048; // 2GB
}
