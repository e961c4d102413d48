/*
 * Applies DomainEfConfigBase to ModuleParameterOptions; the override only calls the base. Its link
 * to ModuleParameters is configured from the parent side.
 */
using BuildingBlocks.Persistence.EfConfig;
using CustomSharedLib.ModuleParameterInfo.Models;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace CustomSharedLib.Ef.EfConfig;

public class CustomEfConfigModuleParameterOptions : DomainEfConfigBase<ModuleParameterOptions>
{
    public override void Configure(EntityTypeBuilder<ModuleParameterOptions> builder)
    {
        base.Configure(builder);
    }
}
