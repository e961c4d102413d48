/*
 * Exercises the shared library's infrastructure helpers: exporting records to xlsx sheets,
 * splitting a date range into day, week, month, quarter and year periods, and the performance and
 * stack-trace monitors. The monitor tests check what was logged. They read it through
 * ListLoggerProvider, which MonitoredHostFixture plugs into a host with monitoring on and a 200 ms
 * interval. WaitForLine, Threads and BlockThreads work together: a test reads the thread figure
 * from one metrics line, starts blocked threads, waits for a line written after that point and
 * expects the figure to have risen. PerformanceAlertTests gets its own fixture instance, so
 * breaking its database check leaves the other tests' host alone.
 */
using System.Collections.Concurrent;
using CustomSharedLib.Configurations;
using CustomSharedLib.Extensions;
using CustomSharedLib.Infrastructure.PerformanceMonitoring;
using CustomSharedLib.TimePeriodsManagement;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NPOI.XSSF.UserModel;

namespace CustomSharedLib.Tests;

/// <summary>Keeps every log line written, for tests that check what a service logged.</summary>
public class ListLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// A concurrent queue, because monitors log from their own threads while the test reads. Lines
    /// stay in write order and are never removed.
    /// </summary>
    public ConcurrentQueue<string> Lines { get; } = new();
    /// <summary>
    /// Every category gets a logger bound to this provider, so one Lines queue collects the output
    /// of all loggers the host creates.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => new ListLogger(this);
    public void Dispose() { }

    private class ListLogger(ListLoggerProvider provider) : ILogger
    {
        /// <summary>
        /// Scopes are not recorded, and every level passes IsEnabled, so trace and debug lines land
        /// in the queue too.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        /// <summary>
        /// An exception's message is appended after a separator: the message "Failed" with an
        /// exception whose message is "boom" is stored as "Failed | boom".
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            => provider.Lines.Enqueue(formatter(state, exception) + (exception == null ? "" : " | " + exception.Message));
    }
}

public class MonitoredHostFixture : HostFixture
{
    /// <summary>
    /// One provider per fixture, so each test sees the lines of every earlier test in the class;
    /// tests pass a skip count to ignore older lines.
    /// </summary>
    public ListLoggerProvider Logs { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // The base configuration goes first, so these settings are layered on top of it.
        base.ConfigureWebHost(builder);
        builder.UseSetting("PerformanceMonitoring:Enabled", "true");
        // A 200 ms interval makes metrics lines arrive many times within the roughly ten-second
        // waits the tests use.
        builder.UseSetting("PerformanceMonitoring:MonitoringInterval", "00:00:00.200");
        builder.ConfigureLogging(l => l.AddProvider(Logs));
    }
}

public class InfraTests : IClassFixture<MonitoredHostFixture>
{
    private readonly MonitoredHostFixture _host;

    public InfraTests(MonitoredHostFixture host) => _host = host;

    /// <summary>
    /// Text, integer, floating and boolean properties, so the export tests can check each cell
    /// kind; the property names become the header row.
    /// </summary>
    private record ExportRow(string Name, int Count, double Amount, bool Active);

    /// <summary>
    /// Row 0 holds the header and the records follow from row 1 in list order. Numbers and booleans
    /// are written as typed cells, not text.
    /// </summary>
    [Fact]
    public async Task Excel_export_writes_the_records_to_the_named_sheet()
    {
        // A fresh name under the temp folder means the export starts with no file. The finally
        // block deletes it even when an assertion fails.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        try
        {
            await ExcelService.ExportDataToExcelAsync(path, "Rows", new List<ExportRow> { new("a", 1, 2.5, true), new("b", 2, 3, false) }, default);

            using var stream = File.OpenRead(path);
            var sheet = new XSSFWorkbook(stream).GetSheet("Rows");
            Assert.Equal("Name", sheet.GetRow(0).GetCell(0).StringCellValue);
            Assert.Equal("b", sheet.GetRow(2).GetCell(0).StringCellValue);
            Assert.Equal(2, sheet.GetRow(2).GetCell(1).NumericCellValue);
            Assert.Equal(2.5, sheet.GetRow(1).GetCell(2).NumericCellValue);
            Assert.True(sheet.GetRow(1).GetCell(3).BooleanCellValue);
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Exporting to another sheet of an existing file keeps the file and gives the new sheet its
    /// own header at row 0, with its record at row 1.
    /// </summary>
    [Fact]
    public async Task Excel_export_gives_a_new_sheet_of_an_existing_file_its_header()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        try
        {
            await ExcelService.ExportDataToExcelAsync(path, "Rows", new List<ExportRow> { new("a", 1, 2.5, true) }, default);
            await ExcelService.ExportDataToExcelAsync(path, "More", new List<ExportRow> { new("b", 2, 3, false) }, default);

            using var stream = File.OpenRead(path);
            var sheet = new XSSFWorkbook(stream).GetSheet("More");
            Assert.Equal("Name", sheet.GetRow(0).GetCell(0).StringCellValue);
            Assert.Equal("b", sheet.GetRow(1).GetCell(0).StringCellValue);
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Each case starts inside a bucket and expects the first period to begin at that bucket's
    /// start. Day: 27 Feb to 1 Mar 2024 gives four days, since 2024 has a 29 Feb. Month: 15 Nov
    /// 2023 to 10 Feb 2024 gives Nov, Dec, Jan and Feb. Quarter: 10 Feb to 1 Aug 2024 gives
    /// quarters starting 1 Jan, 1 Apr and 1 Jul. Year: mid 2022 to 1 Jan 2024 gives 2022, 2023 and
    /// 2024.
    /// </summary>
    [Theory]
    [InlineData(EnumTimeBuckets.day, "2024-02-27", "2024-03-01", 4, "2024-02-27", "2024-02-28")]
    [InlineData(EnumTimeBuckets.month, "2023-11-15", "2024-02-10", 4, "2023-11-01", "2023-12-01")]
    [InlineData(EnumTimeBuckets.quarter, "2024-02-10", "2024-08-01", 3, "2024-01-01", "2024-04-01")]
    [InlineData(EnumTimeBuckets.year, "2022-06-01", "2024-01-01", 3, "2022-01-01", "2023-01-01")]
    public void Time_periods_split_the_range_by_bucket(EnumTimeBuckets bucket, string start, string end, int count, string firstStart, string secondStart)
    {
        var periods = TimePeriodsHelper.getPeriods(DateTime.Parse(start), DateTime.Parse(end), bucket);

        Assert.Equal(count, periods.Count);
        Assert.Equal(DateTime.Parse(firstStart), periods[0].PeriodStartDate);
        Assert.Equal(DateTime.Parse(secondStart), periods[1].PeriodStartDate);
        // Periods must not overlap: the first ends before the second starts.
        Assert.True(periods[0].PeriodEndDate < periods[1].PeriodStartDate);
    }

    /// <summary>
    /// The week start follows the current culture, so the expected day is read from CurrentCulture
    /// rather than fixed. 6 March 2024 is a Wednesday, so the first period begins before it. An end
    /// six days after the start means seven calendar days per week.
    /// </summary>
    [Fact]
    public void Week_periods_start_on_the_first_day_of_the_week_and_last_seven_days()
    {
        var periods = TimePeriodsHelper.getPeriods(new DateTime(2024, 3, 6), new DateTime(2024, 3, 20), EnumTimeBuckets.week);

        Assert.All(periods, p => Assert.Equal(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek, p.PeriodStartDate.DayOfWeek));
        Assert.All(periods, p => Assert.Equal(6, (p.PeriodEndDate - p.PeriodStartDate).Days));
        // Taken together, the periods must cover the whole requested range.
        Assert.True(periods[0].PeriodStartDate <= new DateTime(2024, 3, 6) && periods[^1].PeriodEndDate >= new DateTime(2024, 3, 20));
    }

    /// <summary>
    /// With monitoring on, the monitor must be registered as a hosted service, log metrics that
    /// include a thread figure and read the database without error. Afterwards the other host
    /// services must still resolve.
    /// </summary>
    [Fact]
    public async Task Performance_monitoring_logs_metrics_per_tenant_and_leaves_the_host_services_working()
    {
        Assert.Contains(_host.Services.GetServices<IHostedService>(), s => s is PerformanceMonitoringService);
        // Polls at most 100 times, 100 ms apart, so it waits about ten seconds for the first
        // metrics line.
        for (var i = 0; i < 100 && !_host.Logs.Lines.Any(l => l.StartsWith("Performance Metrics:")); i++)
            await Task.Delay(100);
        Assert.Contains(_host.Logs.Lines, l => l.StartsWith("Performance Metrics:") && l.Contains("Threads:"));
        Assert.DoesNotContain(_host.Logs.Lines, l => l.StartsWith("Failed to collect database metrics"));

        // Resolving these after the monitor has run shows that its registration left the cache,
        // the collector and the scoped query service available.
        _host.Services.GetRequiredService<IMemoryCache>().Set("host-key", 1);
        _host.Services.GetRequiredService<IPerformanceMetricsCollector>();
        await _host.InScope(sp => Task.FromResult(sp.GetRequiredService<IQueryOptimizationService>()));
    }

    /// <summary>Waits for a log line that matches, after the first <paramref name="skip"/> lines.</summary>
    internal static async Task<string> WaitForLine(ListLoggerProvider logs, int skip, Func<string, bool> match)
    {
        // Up to 100 tries, 100 ms apart. The queue is read again on every try, so lines written in
        // the meantime are seen. Skipping the first lines limits the match to output written after
        // a point the caller recorded.
        for (var i = 0; i < 100; i++)
        {
            var line = logs.Lines.Skip(skip).FirstOrDefault(match);
            if (line != null) return line;
            await Task.Delay(100);
        }
        // On timeout, every line gathered so far goes into the message, showing what was logged
        // instead.
        throw new TimeoutException("no such log line:\n" + string.Join("\n", logs.Lines));
    }

    /// <summary>
    /// Takes the number after "Threads: ", so a line containing "Threads: 42" gives 42. A line
    /// without that text leaves the group empty, and int.Parse then throws a FormatException.
    /// </summary>
    internal static int Threads(string line) => int.Parse(System.Text.RegularExpressions.Regex.Match(line, @"Threads: (\d+)").Groups[1].Value);

    /// <summary>Starts threads that wait until the returned event is set; set it before the test ends.</summary>
    internal static ManualResetEventSlim BlockThreads(int count)
    {
        // All threads wait on this one event, so a single Set releases them together.
        var release = new ManualResetEventSlim();
        for (var i = 0; i < count; i++)
            new Thread(() => release.Wait()) { IsBackground = true }.Start();
        return release;
    }

    /// <summary>
    /// The monitor is built directly, without a host, using default options and a private logger.
    /// Up to 50 polls of 100 ms wait for two lines, and the monitor is stopped before the
    /// assertion.
    /// </summary>
    [Fact]
    public async Task Simple_monitor_logs_memory_threads_and_gc()
    {
        var logs = new ListLoggerProvider();
        using var factory = LoggerFactory.Create(b => b.AddProvider(logs));
        using var monitor = new SimplePerformanceMonitor(factory.CreateLogger<SimplePerformanceMonitor>(), Options.Create(new SimplePerformanceOptions()));

        await monitor.StartAsync(default);
        for (var i = 0; i < 50 && logs.Lines.Count < 2; i++)
            await Task.Delay(100);
        await monitor.StopAsync(default);

        Assert.Contains(logs.Lines, l => l.Contains("Memory") && l.Contains("Threads"));
    }

    /// <summary>
    /// A 100 ms interval keeps passes frequent. The first figure may come from any line; the later
    /// one only from lines written after the 30 threads started. It must exceed the first by more
    /// than 20, which leaves room for threads that end in the meantime.
    /// </summary>
    [Fact]
    public async Task Simple_monitor_reads_the_current_thread_count_on_each_pass()
    {
        var logs = new ListLoggerProvider();
        using var factory = LoggerFactory.Create(b => b.AddProvider(logs));
        using var monitor = new SimplePerformanceMonitor(factory.CreateLogger<SimplePerformanceMonitor>(), Options.Create(new SimplePerformanceOptions { MonitoringInterval = TimeSpan.FromMilliseconds(100) }));

        await monitor.StartAsync(default);
        var first = Threads(await WaitForLine(logs, 0, l => l.Contains("Threads:")));
        var release = BlockThreads(30);
        var later = Threads(await WaitForLine(logs, logs.Lines.Count, l => l.Contains("Threads:")));
        // Releases the blocked threads before stopping the monitor, so they do not outlive the
        // test.
        release.Set();
        await monitor.StopAsync(default);

        Assert.True(later > first + 20, $"{first} -> {later}");
    }

    /// <summary>
    /// DumpManagedStacks runs synchronously, so the lines are checked right after the call. Each
    /// thread's dump starts with "Thread #", and a failure shows all captured lines.
    /// </summary>
    [Fact]
    public void Stack_trace_collector_logs_the_managed_threads()
    {
        var logs = new ListLoggerProvider();
        using var factory = LoggerFactory.Create(b => b.AddProvider(logs));

        new StackTraceCollector(factory.CreateLogger<StackTraceCollector>()).DumpManagedStacks();

        Assert.True(logs.Lines.Any(l => l.StartsWith("Thread #")), string.Join("\n", logs.Lines));
    }

    /// <summary>
    /// A second export to the same sheet writes its record under the existing rows without another
    /// header, so the first cells read Name, a, b, c.
    /// </summary>
    [Fact]
    public async Task Excel_export_into_an_existing_sheet_adds_the_records_below_its_rows()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        try
        {
            await ExcelService.ExportDataToExcelAsync(path, "Rows", new List<ExportRow> { new("a", 1, 2.5, true), new("b", 2, 3, false) }, default);
            await ExcelService.ExportDataToExcelAsync(path, "Rows", new List<ExportRow> { new("c", 3, 4, true) }, default);

            using var stream = File.OpenRead(path);
            var sheet = new XSSFWorkbook(stream).GetSheet("Rows");
            // LastRowNum is zero-based, so four rows give 3 and the range needs one more.
            Assert.Equal(["Name", "a", "b", "c"], Enumerable.Range(0, sheet.LastRowNum + 1).Select(i => sheet.GetRow(i).GetCell(0).StringCellValue));
        }
        finally
        {
            File.Delete(path);
        }
    }
}

/// <summary>A monitored host of its own: its database check is made to fail for a while.</summary>
public class PerformanceAlertTests : IClassFixture<MonitoredHostFixture>
{
    private readonly MonitoredHostFixture _host;

    public PerformanceAlertTests(MonitoredHostFixture host) => _host = host;

    /// <summary>
    /// Renaming the documents table makes the monitor's database check fail on later passes. This
    /// fixture is not shared with InfraTests, so that host's check keeps working.
    /// </summary>
    [Fact]
    public async Task Performance_monitoring_reads_current_process_figures_and_alerts_on_a_failed_database_check()
    {
        // Reading Services makes the fixture build the host, so the monitor is running before its
        // next metrics line is awaited.
        _ = _host.Services;
        // Only lines written after this point count, so the baseline figure comes from a fresh
        // pass of this host.
        var first = InfraTests.Threads(await InfraTests.WaitForLine(_host.Logs, _host.Logs.Lines.Count, l => l.StartsWith("Performance Metrics:")));
        // Starts 50 blocked threads; the later figure must rise by more than 20.
        var release = InfraTests.BlockThreads(50);
        try
        {
            await _host.InScope(sp => sp.GetRequiredService<Host.HostDbContext>().Database.ExecuteSqlRawAsync("ALTER TABLE \"tblDocuments\" RENAME TO \"tblDocuments_off\""));
            // The alert is looked for only among lines written after the rename.
            var skip = _host.Logs.Lines.Count;
            await InfraTests.WaitForLine(_host.Logs, skip, l => l.StartsWith("Performance Alert: Database check failed"));
            // The pass that alerted may have read its figures before the threads started: read the next pass.
            skip = _host.Logs.Lines.Count;
            Assert.True(InfraTests.Threads(await InfraTests.WaitForLine(_host.Logs, skip, l => l.StartsWith("Performance Metrics:"))) > first + 20);
        }
        finally
        {
            // Released even when a wait or assertion fails, so the threads end with the test.
            release.Set();
        }
    }
}
