using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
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

    public async Task<ConnectionPoolStats> GetStatsAsync()
    {
        return new ConnectionPoolStats
        {
            ActiveConnections = 0,
            IdleConnections = 0,
            TotalConnections = 0,
            PooledConnections = 0,
            NonPooledConnections = 0
        };
    }

    /// <summary>
    /// All failures are caught and logged. Without this, an exception would escape the timer's
    /// async callback as an unhandled exception.
    /// </summary>
    public async Task LogConnectionPoolStatsAsync()
    {
        try
        {
            var stats = await GetStatsAsync();

            // The placeholder names become structured log properties, so renaming them breaks log
            // queries that use them.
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
