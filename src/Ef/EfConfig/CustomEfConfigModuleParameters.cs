/*
 * Configures ModuleParameters on DomainEfConfigBase as the parent of its options, linked by
 * ModuleParameterId. Deleting a parameter cascades to its options. A category deletion reaches
 * parameters by cascade as well.
 */
using BuildingBlocks.Persistence.EfConfig;
using CustomSharedLib.ModuleParameterInfo.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace CustomSharedLib.Ef.EfConfig;

public class CustomEfConfigModuleParameters : DomainEfConfigBase<ModuleParameters>
{
    public override void Configure(EntityTypeBuilder<ModuleParameters> builder) {
        base.Configure(builder);
        
        builder.HasMany(z => z.ParameterOptions)
            .WithOne()
            .HasForeignKey(rs => rs.ModuleParameterId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
