/*
 * Abstract EF Core configuration base for any class entity. Its Configure override only runs
 * DomainEfConfigBase's setup, so derived configurations inherit exactly that.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using BuildingBlocks.Persistence.EfConfig;

namespace CustomSharedLib.Extensions;

public abstract class CustomBaseEfConfig<TEntity> : DomainEfConfigBase<TEntity> where TEntity : class
{

    public override void Configure(EntityTypeBuilder<TEntity> builder)
    {
        base.Configure(builder);

    }
}
