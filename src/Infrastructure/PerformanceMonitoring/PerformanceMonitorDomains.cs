/*
 * Reports CPU usage and available physical memory on Windows and Linux, choosing the
 * implementation at call time from the running OS and throwing PlatformNotSupportedException on
 * any other platform. On Windows, CPU comes from this process's processor time over a 500 ms
 * window, and memory comes from the GlobalMemoryStatusEx call. On Linux, both figures come from
 * /proc/stat and /proc/meminfo. Every CPU call waits 500 ms, and read or parse errors propagate to
 * the caller; the DTO and options types beside it carry the results and thresholds that the
 * monitoring services use.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CustomSharedLib.Infrastructure.PerformanceMonitoring;

// ---------------------------------------------------------------------------
// Cross-platform CPU + Memory helpers
// ---------------------------------------------------------------------------
public static class CrossPlatformSystemMonitor
{
    /// <summary>
    /// Measured fresh on every call and not cached, so each call takes about half a second.
    /// </summary>
    public static async Task<float> GetCpuUsageAsync()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return await GetCpuUsageWindowsAsync();
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return await GetCpuUsageLinuxAsync();
        }
        else
        {
            throw new PlatformNotSupportedException("Only Windows and Linux are supported.");
        }
    }

    /// <summary>
    /// The figure is system-wide available physical memory, not memory used by this process.
    /// </summary>
    public static float GetAvailableMemoryMB()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return GetAvailableMemoryWindows();
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return GetAvailableMemoryLinux();
        }
        else
        {
            throw new PlatformNotSupportedException("Only Windows and Linux are supported.");
        }
    }

    #region Windows Implementation

    private static DateTime _lastCpuCheck = DateTime.MinValue;
    private static TimeSpan _lastTotalCpuTime = TimeSpan.Zero;

    /// <summary>
    /// Measures only this process: the CPU time it used on all cores, divided by the elapsed wall
    /// time times the core count. Example: on 4 cores, 1000 ms of processor time over 500 ms
    /// elapsed gives 1000 / (4 × 500) × 100 = 50.
    /// </summary>
    private static async Task<float> GetCpuUsageWindowsAsync()
    {
        using var proc = Process.GetCurrentProcess();
        var startTime = DateTime.UtcNow;
        var startCpuUsage = proc.TotalProcessorTime;

        // Wall time is measured around this delay instead of being taken as 500 ms, because the
        // delay can run longer.
        await Task.Delay(500); // measure over 500ms interval

        var endTime = DateTime.UtcNow;
        var endCpuUsage = proc.TotalProcessorTime;

        var cpuUsedMs = (endCpuUsage - startCpuUsage).TotalMilliseconds;
        var totalMsPassed = (endTime - startTime).TotalMilliseconds;
        var cpuUsageTotal = cpuUsedMs / (Environment.ProcessorCount * totalMsPassed) * 100;

        return (float)cpuUsageTotal;
    }

    /// <summary>
    /// The field order and types match the native MEMORYSTATUSEX layout that GlobalMemoryStatusEx
    /// fills, so the sequential layout must be kept and no field may be moved or removed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    private static float GetAvailableMemoryWindows()
    {
        // The system's available physical memory.
        var status = new MemoryStatusEx { dwLength = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        // dwLength was set to the marshalled struct size just above; the native call reads it
        // before it fills the rest of the buffer.
        GlobalMemoryStatusEx(ref status);
        // ullAvailPhys is in bytes, and two divisions by 1024 give MB, e.g. 4,294,967,296 bytes
        // gives 4096.
        return (float)status.ullAvailPhys / 1024 /1024; // MB
    }
    #endregion

    #region Linux Implementation

    /// <summary>
    /// Reads /proc/stat twice, 500 ms apart, and takes the share of non-idle ticks in that window
    /// as the usage. Example: if total grows by 400 ticks and idle plus iowait by 300, the result
    /// is 100 × (1 − 300/400) = 25.
    /// </summary>
    private static async Task<float> GetCpuUsageLinuxAsync()
    {
        var stat1 = await File.ReadAllLinesAsync("/proc/stat");
        await Task.Delay(500);
        var stat2 = await File.ReadAllLinesAsync("/proc/stat");

        // Only the first line is parsed; in /proc/stat that is the "cpu" line summed over all
        // cores.
        var cpu1 = ParseCpuLine(stat1[0]);
        var cpu2 = ParseCpuLine(stat2[0]);

        var idle = cpu2.idle - cpu1.idle;
        var total = cpu2.total - cpu1.total;

        return (float)(100.0 * (1.0 - ((double)idle / total)));
    }

    private static (ulong idle, ulong total) ParseCpuLine(string line)
    {
        // Empty entries are dropped because the "cpu" label is followed by more than one space;
        // parts[0] is the label. ulong.Parse throws if any of the first seven counters is missing
        // or not a number, while steal counts as 0 when it is absent.
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // 'cpu' user nice system idle iowait irq softirq steal guest...
        ulong user = ulong.Parse(parts[1]);
        ulong nice = ulong.Parse(parts[2]);
        ulong system = ulong.Parse(parts[3]);
        ulong idle = ulong.Parse(parts[4]);
        ulong iowait = ulong.Parse(parts[5]);
        ulong irq = ulong.Parse(parts[6]);
        ulong softirq = ulong.Parse(parts[7]);
        ulong steal = parts.Length > 8 ? ulong.Parse(parts[8]) : 0;

        ulong total = user + nice + system + idle + iowait + irq + softirq + steal;
        // iowait is counted as idle, so time spent waiting on disk does not raise the usage
        // figure.
        return (idle + iowait, total);
    }

    private static float GetAvailableMemoryLinux()
    {
        var lines = File.ReadAllLines("/proc/meminfo");
        // Any of the three entries that is missing from the file stays 0 in the sum.
        ulong memFreeKb = 0, buffersKb = 0, cachedKb = 0;

        foreach (var line in lines)
        {
            // Matching on the start of the line keeps "SwapCached:" from being read as "Cached:".
            if (line.StartsWith("MemTotal:")) ParseMemValue(line);
            else if (line.StartsWith("MemFree:")) memFreeKb = ParseMemValue(line);
            else if (line.StartsWith("Buffers:")) buffersKb = ParseMemValue(line);
            else if (line.StartsWith("Cached:")) cachedKb = ParseMemValue(line);
        }

        // Approximate available memory (similar to `free` command)
        var availableKb = memFreeKb + buffersKb + cachedKb;
        // Example: 1,048,576 + 102,400 + 946,176 kB = 2,097,152 kB, or 2048 MB.
        return (float)availableKb / 1024; // in MB
    }

    private static ulong ParseMemValue(string line)
    {
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Takes the second token, e.g. "MemFree:   123456 kB" gives 123456; the unit token is not
        // checked.
        return ulong.Parse(parts[1]); // value in kB
    }
    #endregion
}
/// <summary>
/// Data transfer object containing comprehensive performance metrics for the application.
/// </summary>
public class PerformanceMetricsDto
{
    public DateTime Timestamp { get; set; }
    /// <summary>
    /// Set to 0 when CPU sampling throws.
    /// </summary>
    public double CpuUsagePercent { get; set; }
    /// <summary>
    /// Whole megabytes, cut down by integer division; the memory alert compares this value with
    /// MemoryAlertThresholdMB.
    /// </summary>
    public long WorkingSetMB { get; set; }
    public long PrivateMemoryMB { get; set; }
    public long TotalMemoryMB { get; set; }
    /// <summary>
    /// System-wide, rounded to two decimals, and 0 when it could not be read.
    /// </summary>
    public double AvailableMemoryMB { get; set; }
    public int ThreadCount { get; set; }
    public int GCGen0Collections { get; set; }
    public int GCGen1Collections { get; set; }
    public int GCGen2Collections { get; set; }
    public DatabaseMetrics? DatabaseMetrics { get; set; }
}

/// <summary>
/// Data transfer object containing database performance metrics.
/// </summary>
public class DatabaseMetrics
{
    /// <summary>
    /// -1 means the probe threw; the alert check depends on this negative value.
    /// </summary>
    public long ConnectionTestMs { get; set; }
    public bool IsHealthy { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Configuration options for the performance monitoring service.
/// </summary>
public class PerformanceMonitoringOptions
{
    /// <summary>
    /// Waited after each full pass over all tenants, so the time the pass takes is added to it.
    /// </summary>
    public TimeSpan MonitoringInterval { get; set; } = TimeSpan.FromMinutes(1);
    public double CpuAlertThreshold { get; set; } = 80;
    public long MemoryAlertThresholdMB { get; set; } = 1024;
    public long DatabaseHealthThresholdMs { get; set; } = 5000;
    /// <summary>
    /// Compared with the growth in Gen2 count between consecutive alert checks, and these checks
    /// run once per tenant.
    /// </summary>
    public int GCPressureThreshold { get; set; } = 5; // Gen2 collections per monitoring period
    public int ThreadCountThreshold { get; set; } = 100;
    public bool StoreMetrics { get; set; } = false;
    public bool SendAlertNotifications { get; set; } = true;
}
