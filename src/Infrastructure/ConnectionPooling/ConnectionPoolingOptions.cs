/*
 * Holds connection-pooling and retry settings with their defaults, plus the ConnectionPoolStats
 * snapshot that ConnectionPoolMonitor fills and logs. The defaults equal the literal values used
 * in OptimizeConnectionString and in the SQL Server options of
 * DatabaseConnectionPoolingExtensions.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace CustomSharedLib.Infrastructure.ConnectionPooling;

public class ConnectionPoolingOptions
{
    public int MinPoolSize { get; set; } = 5;
    public int MaxPoolSize { get; set; } = 100;
    public int ConnectionLifetime { get; set; } = 300; // 5 minutes
    public int ConnectionTimeout { get; set; } = 30;
    public int CommandTimeout { get; set; } = 120; // 2 minutes
    public bool MultipleActiveResultSets { get; set; } = true;
    public int DbContextPoolSize { get; set; } = 128;
    public bool EnableRetryOnFailure { get; set; } = true;
    public int MaxRetryCount { get; set; } = 3;
    public int MaxRetryDelaySeconds { get; set; } = 5;
}

public class ConnectionPoolStats
{
    public int ActiveConnections { get; set; }
    public int IdleConnections { get; set; }
    public int TotalConnections { get; set; }
    public int PooledConnections { get; set; }
    public int NonPooledConnections { get; set; }
    /// <summary>
    /// Set to the UTC time of construction, so each new snapshot carries the moment it was built.
    /// </summary>
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
}
