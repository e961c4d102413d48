/*
 * Configures ParameterCategories as the parent of ModuleParameters through CategoryId, with
 * cascade delete. Removing a category deletes its parameters and, through the parameters' own
 * cascade, their options.
 */
using BuildingBlocks.Persistence.EfConfig;
using CustomSharedLib.ModuleParameterInfo.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace CustomSharedLib.Ef.EfConfig;

public class CustomEfConfigParameterCategories : DomainEfConfigBase<ParameterCategories>
{
    public override void Configure(EntityTypeBuilder<ParameterCategories> builder)
    {
        base.Configure(builder);

        builder.HasMany(z => z.ModuleParameters)
         .WithOne()
         .HasForeignKey(rs => rs.CategoryId)
         .OnDelete(DeleteBehavior.Cascade);
    }
}
