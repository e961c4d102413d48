/*
 * Reads SqlClient's connection-pool event counters through one static EventListener shared by
 * every monitor instance, and turns the latest values into a ConnectionPoolStats snapshot that
 * LogConnectionPoolStatsAsync writes to the log. When the SqlClient event source appears, the
 * listener enables it with a one-second counter interval. Each counter event then overwrites the
 * stored value for that counter's name. The static listener is created with the type, so reads
 * made before any counter has arrived return zeros.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Diagnostics.Tracing;
using System.Threading.Tasks;

namespace CustomSharedLib.Infrastructure.ConnectionPooling;

public class ConnectionPoolMonitor : IConnectionPoolMonitor
{
    private readonly ILogger<ConnectionPoolMonitor> _logger;
    private readonly IServiceProvider _serviceProvider;

    public ConnectionPoolMonitor(ILogger<ConnectionPoolMonitor> logger, IServiceProvider serviceProvider)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// SqlClient publishes its pool counters on its event source; a listener keeps the latest value
    /// of each, and a counter not published yet reads as 0.
    /// </summary>
    private static readonly SqlClientCounterListener _counters = new();

    public async Task<ConnectionPoolStats> GetStatsAsync()
    {
        // Total is pooled plus non-pooled, so 8 pooled and 2 non-pooled connections give a total
        // of 10.
        int pooled = _counters.Get("number-of-pooled-connections");
        int nonPooled = _counters.Get("number-of-non-pooled-connections");
        return new ConnectionPoolStats
        {
            ActiveConnections = _counters.Get("number-of-active-connections"),
            IdleConnections = _counters.Get("number-of-free-connections"),
            TotalConnections = pooled + nonPooled,
            PooledConnections = pooled,
            NonPooledConnections = nonPooled
        };
    }

    private sealed class SqlClientCounterListener : EventListener
    {
        private readonly ConcurrentDictionary<string, double> _values = new();

        /// <summary>
        /// The cast to int truncates, so a mean of 2.6 reads as 2.
        /// </summary>
        public int Get(string name) => _values.TryGetValue(name, out var value) ? (int)value : 0;

        protected override void OnEventSourceCreated(EventSource eventSource)
        {
            if (eventSource.Name == "Microsoft.Data.SqlClient.EventSource")
                EnableEvents(eventSource, EventLevel.Informational, EventKeywords.All,
                    new Dictionary<string, string> { ["EventCounterIntervalSec"] = "1" });
        }

        protected override void OnEventWritten(EventWrittenEventArgs eventData)
        {
            // Events other than counter reports, and payloads whose first element is not a
            // dictionary, are ignored.
            if (eventData.EventName != "EventCounters" || eventData.Payload?[0] is not IDictionary<string, object> counter) return;
            // Mean-style counters carry "Mean"; incrementing counters carry only "Increment",
            // which is the change over the last interval rather than a running total.
            _values[(string)counter["Name"]] = Convert.ToDouble(counter.TryGetValue("Mean", out var mean) ? mean : counter["Increment"]);
        }
    }

    public async Task LogConnectionPoolStatsAsync()
    {
        // Any failure is logged here and not rethrown, so the caller never sees it.
        try
        {
            var stats = await GetStatsAsync();

            _logger.LogInformation(
                "Connection Pool Stats - Active: {ActiveConnections}, Idle: {IdleConnections}, Total: {TotalConnections}, Pooled: {PooledConnections}, Non-Pooled: {NonPooledConnections}",
                stats.ActiveConnections,
                stats.IdleConnections,
                stats.TotalConnections,
                stats.PooledConnections,
                stats.NonPooledConnections);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving connection pool statistics");
        }
    }
}
