/*
 * Runs a background loop that loads every tenant on each pass and opens a tenant-bound scope for
 * it. Inside that scope it collects process, GC, CPU, system-memory and database-latency figures.
 * Each snapshot is logged and checked against PerformanceMonitoringOptions. When any alert fires
 * and notifications are on, the service also logs a stack trace and a critical entry. The
 * per-tenant host comes from a static pattern built once from configuration when ExecuteAsync
 * starts. _lastMetrics carries the previous snapshot so the next check can work out Gen2 growth. A
 * failure for one tenant is logged and the pass moves on to the next tenant.
 */
using BuildingBlocks.EFCore;
using BuildingBlocks.LordezoTenants;
using BuildingBlocks.LordezoTenants.Models;
using BuildingBlocks.Web;
using CustomSharedLib.DocumentDictionaryInfo.Models;
using MapsterMapper;
using Microsoft.Diagnostics.Runtime;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CustomSharedLib.Infrastructure.PerformanceMonitoring;

/// <summary>
/// Background service that monitors application performance metrics including CPU, memory, and database performance.
/// Provides automatic performance monitoring and alerting capabilities for production environments.
/// </summary>
public class PerformanceMonitoringService : BackgroundService
{
    private readonly ILogger<PerformanceMonitoringService> _logger;
    private readonly PerformanceMonitoringOptions _options;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Created only on Windows; it stays null on other platforms or when construction throws, and
    /// Dispose handles either case.
    /// </summary>
    private readonly PerformanceCounter? _cpuCounter;
    private readonly PerformanceCounter? _memoryCounter;
    /// <summary>
    /// Held for the service's lifetime and refreshed before each read, because Process caches its
    /// property values.
    /// </summary>
    private readonly Process _currentProcess;

    /// <summary>
    /// The previous snapshot, used for the Gen2 delta. It is replaced after every tenant, so the
    /// delta covers the gap between consecutive tenant checks, not whole passes.
    /// </summary>
    private PerformanceMetricsDto? _lastMetrics;
    /// <summary>
    /// A host pattern with a "__tenant__" placeholder; it is empty until ExecuteAsync writes it
    /// once at startup.
    /// </summary>
    public static string RequestHostDomain = string.Empty;
    public PerformanceMonitoringService(ILogger<PerformanceMonitoringService> logger, IOptions<PerformanceMonitoringOptions> options, IServiceProvider serviceProvider)
    {
        _logger = logger;
        _options = options.Value;
        _serviceProvider = serviceProvider;
        _currentProcess = Process.GetCurrentProcess();
        // Initialize performance counters for Windows
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            try
            {
                _cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                _memoryCounter = new PerformanceCounter("Memory", "Available MBytes");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to initialize performance counters");
            }
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Performance monitoring service started");
        // The scope is only needed to resolve configuration and is disposed once the host pattern
        // is built.
        using (var scope = _serviceProvider.CreateScope())
        {
            var configuration = scope.ServiceProvider.GetRequiredService<IConfiguration>();
            RequestHostDomain = "__tenant__." + configuration.GetValue<string>("DefaultDomainName", configuration.GetValue<string>("AppOptions:DefaultDomain") ?? "helpdesk.example")!.Replace("https://", "").Replace("http://", "").Split("/").First().Replace(" ", "_").Replace("__tenant__.", "");
        }

        // A pass covers all tenants before the interval delay starts, and each tenant spends at
        // least 500 ms in CPU sampling.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await CheckForAllTenants(stoppingToken);
                await Task.Delay(_options.MonitoringInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during a pass or during the delay ends the loop normally.
                break;
            }
            catch (Exception ex)
            {
                // Errors that escape a pass, such as a failure to load tenants, are retried after
                // a fixed minute instead of the configured interval.
                _logger.LogError(ex, "Error in performance monitoring");
                // Wait 1 minute before retrying on error
                await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
            }
        }

        _logger.LogInformation("Performance monitoring service stopped");
    }
    #region CheckForAllTenants

    private async Task CheckForAllTenants(CancellationToken stoppingToken)
    {
        // Tenants are listed in their own scope, separate from the per-tenant scopes opened below.
        using var tenantsScope = _serviceProvider .CreateScope();
        var service = tenantsScope.ServiceProvider.GetRequiredService<ILordezoTenantsService>();
        var tenants = await service.GetAllAsync();
        foreach (var item in tenants)
        {
            try
            {
                // The tenant's host is the pattern with the placeholder replaced by the lowercased
                // identifier, e.g. "acme.my_host"; a null identifier leaves ".my_host".
                using var scope = _serviceProvider.CreateTenantAsyncScope(item,  null, RequestHostDomain.Replace("__tenant__", item.Identifier?.ToLower() ?? string.Empty));
                await ScopedCheck(scope, stoppingToken);
            }
            catch (Exception ex)
            {
                // Logs only the message and stack text, then the loop goes on to the next tenant.
                _logger.LogError("{BackgroundService} background task is stopping. {msg} {stack}", this.GetType().Name, ex.Message, ex.StackTrace);
            }
        }
    }

    private async Task ScopedCheck(AsyncServiceScope scope, CancellationToken cancellationToken)
    {
        await MonitorPerformance( scope, cancellationToken);
    }
    #endregion


    /// <summary>
    /// Monitors performance metrics across all tenants and logs detailed statistics.
    /// </summary>
    /// <param name="scope">The async service scope for dependency injection.</param>
    /// <param name="cancellationToken">Token to monitor for cancellation requests.</param>
    private async Task MonitorPerformance(AsyncServiceScope scope, CancellationToken cancellationToken)
    {
        // Metrics are collected inside the tenant scope, so the database probe runs against that
        // tenant's context.
        var metrics = await CollectPerformanceMetrics(scope);

        // The "Memory" figure here is TotalMemoryMB, the managed heap size from GC.GetTotalMemory.
        _logger.LogInformation(
            "Performance Metrics: CPU: {CpuUsage}%, Memory: {MemoryUsage}MB, GC Gen0: {Gen0}, GC Gen1: {Gen1}, GC Gen2: {Gen2}, Working Set: {WorkingSet}MB, Threads: {ThreadCount}",
            metrics.CpuUsagePercent,
            metrics.TotalMemoryMB,
            metrics.GCGen0Collections,
            metrics.GCGen1Collections,
            metrics.GCGen2Collections,
            metrics.WorkingSetMB,
            metrics.ThreadCount);

        // Check for performance issues and alert if necessary
        var alerts = await CheckPerformanceAlerts(metrics);

        // Store metrics if configured
        if (_options.StoreMetrics)
        {
            // Called only when StoreMetrics is on, and after the alerts have been worked out so
            // they can be passed in.
            await StoreMetrics(scope, metrics, alerts);
        }
    }

    /// <summary>
    /// Collects comprehensive performance metrics for the current application instance.
    /// </summary>
    /// <param name="scope">The async service scope for dependency injection.</param>
    /// <returns>Performance metrics data transfer object.</returns>
    private async Task<PerformanceMetricsDto> CollectPerformanceMetrics(AsyncServiceScope scope)
    {
        // Without Refresh, working set, private memory and thread count would stay at the values
        // first read.
        _currentProcess.Refresh();
        // The initialisers run in order, so CPU sampling (about 500 ms) ends before the memory and
        // database probes start. Byte counts are cut down by integer division, e.g. 1,572,863,999
        // bytes shows as 1499 MB. Process and GC figures are process-wide, so every tenant in a
        // pass sees nearly the same values.
        var metrics = new PerformanceMetricsDto
        {
            Timestamp = DateTime.UtcNow,

            // Process metrics
            WorkingSetMB = _currentProcess.WorkingSet64 / 1024 / 1024,
            PrivateMemoryMB = _currentProcess.PrivateMemorySize64 / 1024 / 1024,
            ThreadCount = _currentProcess.Threads.Count,

            // .NET GC metrics
            GCGen0Collections = GC.CollectionCount(0),
            GCGen1Collections = GC.CollectionCount(1),
            GCGen2Collections = GC.CollectionCount(2),
            TotalMemoryMB = GC.GetTotalMemory(false) / 1024 / 1024,

            CpuUsagePercent = await GetCpuUsage(),
            AvailableMemoryMB = GetAvailableMemory(),

            // Database metrics (if available)
            DatabaseMetrics = await CollectDatabaseMetrics(scope)
        };

        return metrics;
    }
    private async Task<double> GetCpuUsage()
    {
        try
        {
            var usage = await CrossPlatformSystemMonitor.GetCpuUsageAsync();
            // Any failure, including PlatformNotSupportedException or an unreadable /proc file,
            // gives 0 instead of failing the snapshot, so a failed read looks the same as an idle
            // reading.
            return Math.Round(usage, 2);
        }
        catch
        {
            return 0;
        }
    }

    private double GetAvailableMemory()
    {
        try
        {
            var availableMemoryMB = CrossPlatformSystemMonitor.GetAvailableMemoryMB();
            // Follows the same pattern as GetCpuUsage: a failure reports 0 MB, and a success is
            // rounded to two decimals.
            return Math.Round(availableMemoryMB, 2);
           
        }
        catch
        {
            return 0;
        }
    }



    /// <summary>
    /// Collects database performance metrics including connection counts and query performance.
    /// </summary>
    /// <param name="scope">The async service scope for dependency injection.</param>
    /// <returns>Database metrics or null if collection fails.</returns>
    private async Task<DatabaseMetrics?> CollectDatabaseMetrics(AsyncServiceScope scope)
    {
        try
        {
            var dbContext = scope.ServiceProvider.GetRequiredService<IDbContext>();

            // Simple connectivity and performance test
            var stopwatch = Stopwatch.StartNew();
            // A single-row query on Documents serves as the probe, and the stopwatch times the
            // whole awaited call.
            await dbContext.Set<Documents>().FirstOrDefaultAsync();
            stopwatch.Stop();

            // Healthy means strictly below the threshold, so with the default of 5000 a probe of
            // exactly 5000 ms counts as unhealthy.
            return new DatabaseMetrics
            {
                ConnectionTestMs = stopwatch.ElapsedMilliseconds,
                IsHealthy = stopwatch.ElapsedMilliseconds < _options.DatabaseHealthThresholdMs
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to collect database metrics");
            return new DatabaseMetrics
            {
                ConnectionTestMs = -1,
                IsHealthy = false,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Checks performance metrics against configured thresholds and generates alerts.
    /// </summary>
    /// <param name="metrics">The performance metrics to evaluate.</param>
    /// <returns>List of alert messages if any thresholds are exceeded.</returns>
    private async Task<List<string>> CheckPerformanceAlerts(PerformanceMetricsDto metrics)
    {
        // Every threshold test uses a strict greater-than, so a value equal to its threshold
        // raises no alert.
        var alerts = new List<string>();

        // CPU alerts
        if (metrics.CpuUsagePercent > _options.CpuAlertThreshold)
        {
            alerts.Add($"High CPU usage: {metrics.CpuUsagePercent}%");
        }

        // Memory alerts
        if (metrics.WorkingSetMB > _options.MemoryAlertThresholdMB)
        {
            alerts.Add($"High memory usage: {metrics.WorkingSetMB}MB");
        }

        // Database performance alerts
        if (metrics.DatabaseMetrics?.ConnectionTestMs > _options.DatabaseHealthThresholdMs)
        {
            alerts.Add($"Slow database response: {metrics.DatabaseMetrics.ConnectionTestMs}ms");
        }
        else if (metrics.DatabaseMetrics?.ConnectionTestMs < 0)
        {
            alerts.Add($"Database check failed: {metrics.DatabaseMetrics.ErrorMessage}");
        }

        // GC pressure alerts
        var gcPressure = metrics.GCGen2Collections - (_lastMetrics?.GCGen2Collections ?? 0);
        if (gcPressure > _options.GCPressureThreshold)
        {
            alerts.Add($"High GC pressure: {gcPressure} Gen2 collections");
        }

        // Thread count alerts
        if (metrics.ThreadCount > _options.ThreadCountThreshold)
        {
            alerts.Add($"High thread count: {metrics.ThreadCount}");
        }

        // Log each alert
        foreach (var alert in alerts)
        {
            _logger.LogWarning("Performance Alert: {Alert}", alert);
        }

        // Store current metrics for next comparison
        _lastMetrics = metrics;

        // Send notifications if alerts exist and notifications are enabled
        if (alerts.Any() && _options.SendAlertNotifications)
        {
            // The stack is captured on the monitoring thread itself, so it shows this service's
            // own call chain.
            DumpManagedStacks();
            await SendAlertNotifications(alerts);
        }

        return alerts;
    }


    public void DumpManagedStacks()
    {
        DumpCurrentStackTrace();
    }
    /// <summary>
    /// Dumps the first 10 frames of the current managed .NET stack trace.
    /// Works on Windows, Linux, and CoreCLR without ClrMD.
    /// </summary>
    public void DumpCurrentStackTrace()
    {
        // Get stack frames for the current thread
        var stackTrace = new StackTrace(fNeedFileInfo: true);
        // Frames come from the calling thread, and the first frame is this method. File names and
        // line numbers need symbol files; without them they come back as null and 0 and are logged
        // as "?" and 0.
        var frames = stackTrace.GetFrames();
        IEnumerable<StackFrame>? take = frames?.Take(10);

        // GetFrames can return null, and Take(10) keeps at most ten frames.
        if (take == null)
        {
            _logger.LogWarning("No stack frames captured.");
            return;
        }

        _logger.LogWarning("==== Captured Stack Trace ====");

        foreach (var frame in take)
        {
            var method = frame.GetMethod();
            var klass = method?.DeclaringType?.FullName ?? "(unknown class)";
            var func = method?.Name ?? "(unknown method)";
            var file = frame.GetFileName();
            var line = frame.GetFileLineNumber();

            _logger.LogWarning("at {Class}.{Method} in {File}:line {Line}",
                klass, func, file ?? "?", line);
        }

        _logger.LogWarning("==== End of Stack Trace ====");
    }

    /// <summary>
    /// Alerts go only to the log: they are joined one per line and written at Critical level, and
    /// failures while logging are caught.
    /// </summary>
    private async Task SendAlertNotifications(List<string> alerts)
    {
        try
        {
            var alertSummary = string.Join(Environment.NewLine, alerts);

            // Log as critical for external monitoring systems
            _logger.LogCritical("Performance Alerts:{NewLine}{Alerts}", Environment.NewLine, alertSummary);

            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send alert notifications");
        }
    }

    private async Task StoreMetrics(AsyncServiceScope scope, PerformanceMetricsDto metrics, List<string> alerts)
    {
        try
        {
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to store performance metrics");
        }
    }

    /// <summary>
    /// Disposes the counters, if they were created, and the Process handle before the base
    /// BackgroundService clean-up.
    /// </summary>
    public override void Dispose()
    {
        _cpuCounter?.Dispose();
        _memoryCounter?.Dispose();
        _currentProcess?.Dispose();
        base.Dispose();
    }
}
