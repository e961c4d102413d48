/*
 * Configures DynamicFields with two child collections, both keyed by DynamicFieldId, that behave
 * differently on delete. Options cascade, so deleting a field removes its options. Values use
 * Restrict, so a field that has any stored values cannot be deleted until those values are
 * removed.
 */
using CustomSharedLib.DynamicFieldInfo.Models;
using CustomSharedLib.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace CustomSharedLib.Ef.EfConfig;

public class CustomEfConfigDynamicFields : CustomBaseEfConfig<DynamicFields>
{
    public override void Configure(EntityTypeBuilder<DynamicFields> builder) {
        base.Configure(builder);
        
        builder.HasMany(z => z.Options)
            .WithOne()
            .HasForeignKey(rs => rs.DynamicFieldId)
            .OnDelete(DeleteBehavior.Cascade);
        
        builder.HasMany(z => z.DynamicFieldValues)
            .WithOne()
            .HasForeignKey(rs => rs.DynamicFieldId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
