/*
 * Builds the host's EF Core model on top of the shared base model. It then applies only those
 * configuration classes in the library's assembly whose namespace is exactly
 * CustomSharedLib.Ef.EfConfig, stores each CustomFields dictionary as JSON text, and ties the
 * lines to their order.
 */
using Microsoft.EntityFrameworkCore;
using BuildingBlocks.Web;
using CustomSharedLib;
using CustomSharedLib.Configurations;
using Newtonsoft.Json;

namespace Host;

public class HostDbContext : CustomSharedDbContext
{
    public HostDbContext(DbContextOptions<HostDbContext> options, ICurrentTenantAndUserProvider currentTenantAndUserProvider)
        : base(options, currentTenantAndUserProvider)
    {
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
        // The filter tests namespaces for equality, so configurations in a sub-namespace of
        // CustomSharedLib.Ef.EfConfig are skipped.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(CustomSharedLibRoot).Assembly, t => t.Namespace == "CustomSharedLib.Ef.EfConfig");

        // A one-entry dictionary color=red is stored as the text {"color":"red"} and is read back
        // into a new Dictionary<string, string>.
        modelBuilder.Entity<SalesOrder>(b => b.Property(f => f.CustomFields).HasConversion(
            v => JsonConvert.SerializeObject(v), s => JsonConvert.DeserializeObject<Dictionary<string, string>>(s)));
        modelBuilder.Entity<SalesOrderLine>(b => b.Property(f => f.CustomFields).HasConversion(
            v => JsonConvert.SerializeObject(v), s => JsonConvert.DeserializeObject<Dictionary<string, string>>(s)));
        // The lines belong to their order: a deleted order takes its lines.
        modelBuilder.Entity<SalesOrderLine>().HasOne<SalesOrder>().WithMany().HasForeignKey(f => f.OrderId).OnDelete(DeleteBehavior.Cascade);
    }
}
