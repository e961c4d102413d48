/*
 * Registers ConnectionPoolMonitor as the singleton IConnectionPoolMonitor and, from the app
 * pipeline, starts a timer that logs pool stats at once and then every five minutes.
 * AddConnectionPoolMonitoring must run first, because UseConnectionPoolMonitoring resolves the
 * monitor with GetRequiredService, which throws when it is missing.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading;

namespace CustomSharedLib.Infrastructure.ConnectionPooling;

public static class ConnectionPoolMonitoringExtensions
{
    // Held here so the timer is not collected while the application runs.
    private static Timer _timer;

    public static IServiceCollection AddConnectionPoolMonitoring(this IServiceCollection services)
    {
        services.AddSingleton<IConnectionPoolMonitor, ConnectionPoolMonitor>();
        return services;
    }

    public static IApplicationBuilder UseConnectionPoolMonitoring(this IApplicationBuilder app)
    {
        var monitor = app.ApplicationServices.GetRequiredService<IConnectionPoolMonitor>();

        // Log connection pool stats every 5 minutes
        _timer = new Timer(async _ =>
        {
            await monitor.LogConnectionPoolStatsAsync();
        }, null, TimeSpan.Zero, TimeSpan.FromMinutes(5));

        return app;
    }
}
