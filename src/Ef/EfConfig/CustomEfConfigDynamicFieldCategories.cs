/*
 * Configures DynamicFieldCategories as the parent of its DynamicFields, linked by
 * DynamicFieldCategoryId. The relationship uses Restrict, so a category that still holds fields
 * cannot be deleted; its fields must be removed or reassigned first.
 */
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Models;
using CustomSharedLib.DynamicFieldInfo.Models;
using CustomSharedLib.Extensions;
using Mapster;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace CustomSharedLib.Ef.EfConfig;

public class CustomEfConfigDynamicFieldCategories : CustomBaseEfConfig<DynamicFieldCategories>
{
    public override void Configure(EntityTypeBuilder<DynamicFieldCategories> builder) {
        base.Configure(builder);

        builder.HasMany(z => z.DynamicFields)
         .WithOne()
         .HasForeignKey(rs => rs.DynamicFieldCategoryId)
         .OnDelete(DeleteBehavior.Restrict);
    }
}
