/*
 * Configures the Entity Framework mapping for ModuleParameters. After the base configuration, each
 * parameter gets many ParameterOptions keyed by ModuleParameterId, with no navigation back, and
 * deleting a parameter cascades to delete its options.
 */
using CustomSharedLib.ModuleParameterInfo.Models;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore;
using CustomSharedLib.Extensions;

namespace CustomSharedLib.ModuleSettingsInfo.ModuleParameter.EfCong;
public class efConfigModuleParameters : CustomBaseEfConfig<ModuleParameters>
{
    public override void Configure(EntityTypeBuilder<ModuleParameters> builder)
    {
        // Call the base configuration
        base.Configure(builder);

        // Configure the relationship for ModuleParameters
        builder.HasMany(z => z.ParameterOptions)
               .WithOne()
               .HasForeignKey(rs => rs.ModuleParameterId)
               .OnDelete(DeleteBehavior.Cascade);
    }
}
