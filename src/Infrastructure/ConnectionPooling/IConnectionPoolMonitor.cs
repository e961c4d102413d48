using Microsoft.Extensions.Logging;

namespace CustomSharedLib.Infrastructure.ConnectionPooling;

/// <summary>
/// Monitors connection pool statistics for SQL Server connections.
/// </summary>
public interface IConnectionPoolMonitor
{
    /// <summary>
    /// Gets current connection pool statistics.
    /// </summary>
    Task<ConnectionPoolStats> GetStatsAsync();

    /// <summary>
    /// Logs connection pool statistics.
    /// </summary>
    Task LogConnectionPoolStatsAsync();
}
