using CustomSharedLib.Infrastructure.PerformanceMonitoring;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;

namespace CustomSharedLib.Extensions;

/// <summary>
/// Extension methods for performance optimization setup
/// </summary>
public static class PerformanceOptimizationExtensions
{
    /// <summary>
    /// Add performance optimization services to the DI container
    /// </summary>
    /// <param name="services">The service collection</param>
    /// <param name="configuration">The configuration</param>
    /// <returns>The service collection</returns>
    public static IServiceCollection AddPerformanceOptimizations(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Add memory cache
        services.AddMemoryCache(options =>
        {
            // When over the limit, a quarter of the entries are evicted in one pass.
            options.CompactionPercentage = 0.25;
            options.ExpirationScanFrequency = TimeSpan.FromMinutes(5);
        });

        // Add performance monitoring
        services.AddPerformanceMonitoring(configuration);

        // Database optimization services
        services.AddDatabaseOptimizations();

        return services;
    }

    /// <summary>
    /// Add performance monitoring services
    /// </summary>
    /// <param name="services">The service collection</param>
    /// <param name="configuration">The configuration</param>
    /// <returns>The service collection</returns>
    private static IServiceCollection AddPerformanceMonitoring(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Configure performance monitoring options
        services.Configure<PerformanceMonitoringOptions>(
            configuration.GetSection("PerformanceMonitoring"));

        // Add background service for performance monitoring
        services.AddHostedService<PerformanceMonitoringService>();

        // Add performance metrics collector
        services.AddSingleton<IPerformanceMetricsCollector, PerformanceMetricsCollector>();

        return services;
    }

    /// <summary>
    /// Add database optimization services
    /// </summary>
    /// <param name="services">The service collection</param>
    /// <returns>The service collection</returns>
    private static IServiceCollection AddDatabaseOptimizations(this IServiceCollection services)
    {
        // Add query optimization service
        services.AddScoped<IQueryOptimizationService, QueryOptimizationService>();

        return services;
    }
}
