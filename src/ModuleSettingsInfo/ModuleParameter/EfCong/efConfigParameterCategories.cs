/*
 * Configures the Entity Framework mapping for ParameterCategories. Each category owns many
 * ModuleParameters through CategoryId, and Restrict means that deleting a category that still has
 * parameters fails rather than removing them.
 */
using CustomSharedLib.ModuleParameterInfo.Models;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore;
using CustomSharedLib.Extensions;

namespace CustomSharedLib.ModuleSettingsInfo.ModuleParameter.EfCong;
public class efConfigParameterCategories : CustomBaseEfConfig<ParameterCategories>
{
    public override void Configure(EntityTypeBuilder<ParameterCategories> builder)
    {
        // Call the base configuration
        base.Configure(builder);


        // Configure the relationship for Parameter categores
        builder.HasMany(z => z.ModuleParameters)
               .WithOne()
               .HasForeignKey(rs => rs.CategoryId)
               .OnDelete(DeleteBehavior.Restrict);
    }
}
