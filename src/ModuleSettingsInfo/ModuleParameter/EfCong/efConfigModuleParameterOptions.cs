/*
 * Configures the Entity Framework mapping for ModuleParameterOptions by applying only the base
 * configuration; its link to the owning parameter is configured from the ModuleParameters side.
 */
using CustomSharedLib.ModuleParameterInfo.Models;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore;
using CustomSharedLib.Extensions;

namespace CustomSharedLib.ModuleSettingsInfo.ModuleParameter.EfCong;
public class efConfigModuleParameterOptions : CustomBaseEfConfig<ModuleParameterOptions>
{
    public override void Configure(EntityTypeBuilder<ModuleParameterOptions> builder)
    {
        // Call the base configuration
        base.Configure(builder);
    }
}
