// Stand-in for the maker's private framework's tenant store (BuildingBlocks.LordezoTenants): tenants are read from
// the "Tenants" configuration section (a list of identifiers).
using System.Security.Claims;
using BuildingBlocks.LordezoTenants.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingBlocks.LordezoTenants.Models
{
    public class TenantInfo
    {
        public string Identifier { get; set; }
    }
}

namespace BuildingBlocks.LordezoTenants
{
    public interface ILordezoTenantsService
    {
        Task<IEnumerable<TenantInfo>> GetAllAsync();
    }

    public class ConfiguredTenantsService : ILordezoTenantsService
    {
        private readonly IConfiguration _configuration;

        public ConfiguredTenantsService(IConfiguration configuration) => _configuration = configuration;

        public Task<IEnumerable<TenantInfo>> GetAllAsync() =>
            Task.FromResult(_configuration.GetSection("Tenants").Get<string[]>()?.Select(t => new TenantInfo { Identifier = t }) ?? Enumerable.Empty<TenantInfo>());
    }

    public static class TenantExtensions
    {
        /// <summary>
        /// The tenant, user and host domain are ignored in this stub; the scope it returns has no
        /// tenant set.
        /// </summary>
        public static AsyncServiceScope CreateTenantAsyncScope(this IServiceProvider serviceProvider, TenantInfo tenant, ClaimsPrincipal user, string hostDomain)
            => serviceProvider.CreateAsyncScope();

        public static string ReplaceTenantPropValue(this string connectionString, string tenantName, string servicePlatform)
            => connectionString?.Replace("{tenant}", tenantName).Replace("{platform}", servicePlatform);
    }
}
