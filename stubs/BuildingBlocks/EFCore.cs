// Stand-in for the maker's private framework BuildingBlocks.EFCore: the context base and its registration (PostgreSQL here).
using BuildingBlocks.Core.Model;
using BuildingBlocks.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingBlocks.EFCore
{
    public interface IDbContext
    {
        DbSet<TEntity> Set<TEntity>() where TEntity : class;
        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    }

    public abstract class AppDbContextBase : DbContext, IDbContext
    {
        private readonly ICurrentTenantAndUserProvider _currentTenantAndUserProvider;

        protected AppDbContextBase(DbContextOptions options, ICurrentTenantAndUserProvider currentTenantAndUserProvider) : base(options)
        {
            _currentTenantAndUserProvider = currentTenantAndUserProvider;
        }

        public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            var userId = _currentTenantAndUserProvider?.GetUserId();
            foreach (var entry in ChangeTracker.Entries<IAggregate>().Where(e => e.State == EntityState.Added))
            {
                var createdAt = entry.Properties.FirstOrDefault(p => p.Metadata.Name == "CreatedAt");
                if (createdAt != null && (DateTime)createdAt.CurrentValue == default) createdAt.CurrentValue = DateTime.UtcNow;
                var createdBy = entry.Properties.FirstOrDefault(p => p.Metadata.Name == "CreatedBy");
                if (createdBy != null && createdBy.CurrentValue == null) createdBy.CurrentValue = userId;
            }
            return base.SaveChangesAsync(cancellationToken);
        }
    }

    public class ServiceDbOptions
    {
        public string ConnectionString { get; set; }
    }

    public static class EfCoreExtensions
    {
        /// <summary>Registers TContext on the configured connection string (ConnectionStrings:DefaultConnection), as itself and IDbContext.</summary>
        public static IServiceCollection AddCustomDbContext<TContext>(this IServiceCollection services) where TContext : DbContext, IDbContext
        {
            services.AddDbContext<TContext>((sp, options) =>
            {
                var configuration = sp.GetRequiredService<IConfiguration>();
                var connectionString = configuration.GetConnectionString("DefaultConnection")
                                       ?? configuration.GetValue<string>("ServiceDbOptions:ConnectionString");
                options.UseNpgsql(connectionString);
            });
            services.AddScoped<IDbContext>(sp => sp.GetRequiredService<TContext>());
            return services;
        }
    }
}
