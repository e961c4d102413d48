/*
 * Registers an EF Core DbContext for SQL Server, either pooled or through a factory. The
 * connection string comes from "DefaultConnection" or, failing that, from
 * ServiceDbOptions:ConnectionString. OptimizeConnectionString adds pooling, timeout and reconnect
 * keywords only where they are missing, and GetOptimalPoolSize sizes the DbContext pool from the
 * environment name and processor count. The pooled path also fills tenant placeholders inside its
 * options callback and registers IDbContext, the tenant/user provider and pool monitoring. Without
 * pooling, everything is handed to AddCustomDbContext.
 */
using Ardalis.GuardClauses;
using BuildingBlocks.EFCore;
using BuildingBlocks.LordezoTenants;
using BuildingBlocks.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Data.Common;
using System.Linq;

namespace CustomSharedLib.Infrastructure.ConnectionPooling;

public static class DatabaseConnectionPoolingExtensions
{
    /// <summary>
    /// Adds optimized DbContext with connection pooling
    /// </summary>
    public static IServiceCollection AddOptimizedDbContext<TContext>(
        this IServiceCollection services,
        bool usePooling,
        IConfiguration configuration,
        Action<DbContextOptionsBuilder>? configureOptions = null)
        where TContext : DbContext, IDbContext
    {
        // Without pooling, configuration and configureOptions are not used, and none of the
        // registrations below take place.
        if (!usePooling)
            return services.AddCustomDbContext<TContext>();
        // DefaultConnection wins when both are set; the ServiceDbOptions key is read only as a
        // fallback.
        var connectionString = configuration.GetConnectionString("DefaultConnection")
                              ?? configuration.GetValue<string>("ServiceDbOptions:ConnectionString");

        // A missing or empty string fails here, at registration, before any context is built.
        if (string.IsNullOrEmpty(connectionString))
        {
            throw new InvalidOperationException("Database connection string not found in configuration");
        }

        // Add database options validation and tenant handling
        services.AddValidateOptions<ServiceDbOptions>();
        services.AddDbContextPool<TContext>((sp, options) =>
        {
            // Throws when ServiceDbOptions cannot be resolved from the provider.
            var serviceDbOptions = sp.GetRequiredService<ServiceDbOptions>();
            Guard.Against.Null(options, nameof(serviceDbOptions));

            // Use tenant-specific connection string if available
            var currentTenant = services.GetOptions<AppOptions>(nameof(AppOptions))?.Name;
            // Fills the tenant placeholders in the connection string. Tenant falls back to
            // "shared" and platform to "Lordezo" when AppOptions gives no value.
            connectionString = connectionString.ReplaceTenantPropValue(
                tenantName: currentTenant ?? "shared",
                servicePlatform: services.GetOptions<AppOptions>(nameof(AppOptions))?.ServicePlatform ?? "Lordezo");

            // Add connection pooling configuration
            var optimizedConnectionString = OptimizeConnectionString(connectionString);

            // Retries up to 3 times with delays capped at 5 seconds; a null errorNumbersToAdd
            // leaves only EF Core's default transient SQL errors as retryable.
            options.UseSqlServer(optimizedConnectionString, sqlOptions =>
            {
                sqlOptions.EnableRetryOnFailure(
                    maxRetryCount: 3,
                    maxRetryDelay: TimeSpan.FromSeconds(5),
                    errorNumbersToAdd: null);

                sqlOptions.CommandTimeout(120); // 2 minutes
                // Queries that include collections run as separate SQL statements instead of one
                // joined statement.
                sqlOptions.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery);
                // Migrations are looked up in the assembly that defines TContext.
                sqlOptions.MigrationsAssembly(typeof(TContext).Assembly.GetName().Name);
            });

            // Performance optimizations
            options.EnableSensitiveDataLogging(false);
            options.EnableDetailedErrors(false);
            // configureOptions runs after all of these settings, so a caller can override any of
            // them.
            options.EnableServiceProviderCaching(true);

            // Apply additional configuration
            configureOptions?.Invoke(options);
        }, poolSize: GetOptimalPoolSize());

        // Register interface implementations
        services.AddScoped<IDbContext>(provider => provider.GetRequiredService<TContext>());
        services.AddScoped<ICurrentTenantAndUserProvider, CurrentTenantAndUserProvider>();
        // Register connection pool monitoring
        services.AddConnectionPoolMonitoring();

        return services;
    }

    /// <summary>
    /// Adds DbContext factory for high-concurrency scenarios
    /// </summary>
    public static IServiceCollection AddOptimizedDbContextFactory<TContext>(
        this IServiceCollection services,
        IConfiguration configuration,
        Action<DbContextOptionsBuilder>? configureOptions = null)
        where TContext : DbContext
    {
        // Unlike the pooled path, this path fills no tenant placeholders and sets no migrations
        // assembly; the string is optimized once, at registration.
        var connectionString = configuration.GetConnectionString("DefaultConnection")
                              ?? configuration.GetValue<string>("ServiceDbOptions:ConnectionString");

        if (string.IsNullOrEmpty(connectionString))
        {
            throw new InvalidOperationException("Database connection string not found in configuration");
        }

        // Add connection pooling configuration
        var optimizedConnectionString = OptimizeConnectionString(connectionString);

        // The factory is registered as a singleton; callers create contexts from it and must
        // dispose them themselves.
        services.AddDbContextFactory<TContext>(options =>
        {
            options.UseSqlServer(optimizedConnectionString, sqlOptions =>
            {
                sqlOptions.EnableRetryOnFailure(
                    maxRetryCount: 3,
                    maxRetryDelay: TimeSpan.FromSeconds(5),
                    errorNumbersToAdd: null);

                sqlOptions.CommandTimeout(120); // 2 minutes
                sqlOptions.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery);
            });

            // Performance optimizations
            options.EnableSensitiveDataLogging(false);
            options.EnableDetailedErrors(false);
            options.EnableServiceProviderCaching(true);

            // Apply additional configuration
            configureOptions?.Invoke(options);
        }, ServiceLifetime.Singleton);

        return services;
    }

    /// <summary>
    /// Optimizes connection string for better pooling
    /// </summary>
    private static string OptimizeConnectionString(string connectionString)
    {
        // The base builder recognises keys only by name, ignoring case, so a synonym already in
        // the string does not count as present.
        var builder = new DbConnectionStringBuilder
        {
            ConnectionString = connectionString
        };

        // Add pooling parameters if not already present
        if (!builder.ContainsKey("Pooling"))
            builder["Pooling"] = "true";

        // For example, "Server=x;Max Pool Size=50" keeps 50 and gains Min Pool Size=5 along with
        // the other missing defaults.
        if (!builder.ContainsKey("Min Pool Size"))
            builder["Min Pool Size"] = "5";

        if (!builder.ContainsKey("Max Pool Size"))
            builder["Max Pool Size"] = "100";

        // Values are in seconds, so 300 is five minutes.
        if (!builder.ContainsKey("Connection Lifetime"))
            builder["Connection Lifetime"] = "300"; // 5 minutes

        if (!builder.ContainsKey("Connection Timeout"))
            builder["Connection Timeout"] = "30";

        if (!builder.ContainsKey("Command Timeout"))
            builder["Command Timeout"] = "120";

        // Add SQL Server specific optimizations
        if (!builder.ContainsKey("MultipleActiveResultSets"))
            builder["MultipleActiveResultSets"] = "true";

        // Added only when absent, so a value given in the source string is kept.
        if (!builder.ContainsKey("TrustServerCertificate"))
            builder["TrustServerCertificate"] = "false";

        if (!builder.ContainsKey("Packet Size"))
            builder["Packet Size"] = "8192";

        // Add connection resilience
        if (!builder.ContainsKey("ConnectRetryCount"))
            builder["ConnectRetryCount"] = "3";

        // The interval is in seconds between SqlClient's reconnect attempts, up to
        // ConnectRetryCount of them.
        if (!builder.ContainsKey("ConnectRetryInterval"))
            builder["ConnectRetryInterval"] = "10";

        return builder.ConnectionString;
    }

    /// <summary>
    /// Gets optimal pool size based on environment
    /// </summary>
    private static int GetOptimalPoolSize()
    {
        // Read straight from the process environment; if it is unset or holds an unknown name, the
        // default branch below applies.
        var environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
        var processorCount = Environment.ProcessorCount;

        // With 4 processors: Production gives max(20, 32) = 32, Development gives max(5, 8) = 8,
        // and an unset environment gives max(10, 16) = 16.
        return environment?.ToLowerInvariant() switch
        {
            "development" => Math.Max(5, processorCount * 2),
            "staging" => Math.Max(10, processorCount * 4),
            "production" => Math.Max(20, processorCount * 8),
            _ => Math.Max(10, processorCount * 4)
        };
    }
}
