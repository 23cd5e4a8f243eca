/*
 * Sets up the EF Core mapping shared by hierarchy entities. MapId is the key, Path is a PostgreSQL
 * ltree column with a GiST index, text fields have length caps, and Title, Level and Status are
 * indexed. ProductHierarchyConfig reuses all of this through base.Configure and then adds a
 * one-to-one link to Map on the same MapId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;

namespace WelveLia.Infrastructure.Persistence.Configuration;

internal abstract class BaseHierarchyConfig<T> : IEntityTypeConfiguration<T>
    where T : BaseHierarchy
{
    // Shared configuration logic for both Process and Product hierarchies
    public virtual void Configure(EntityTypeBuilder<T> builder)
    {
        builder.HasKey(x => x.MapId);

        builder.Property(x => x.Path)
            .HasColumnType("ltree");

        // A GiST index is what lets PostgreSQL ltree ancestor and descendant operators on Path use
        // an index.
        builder.HasIndex(x => x.Path)
            .HasMethod("gist");

        builder.Property(x => x.Title)
        .HasMaxLength(2000);
        builder.Property(x => x.Notation)
        .HasMaxLength(50);
        builder.Property(x => x.NotationVariant)
        .HasMaxLength(50);

        builder.HasIndex(x => x.Title);
        builder.HasIndex(x => x.Level);
        builder.HasIndex(x => x.Status);

        // These members get no column, so queries can't translate them to SQL.
        builder.Ignore(x => x.IsSpace);
        builder.Ignore(x => x.IsRoot);
        builder.Ignore(x => x.Depth);
    }
}

internal class ProductHierarchyConfig : BaseHierarchyConfig<ProductHierarchy>
{
    public override void Configure(EntityTypeBuilder<ProductHierarchy> builder)
    {
        // This applies the shared key, column and index rules before adding the relationship that
        // makes MapId also the foreign key.
        base.Configure(builder);

        // Relationship required for product hierarchies to support the 'Include' in your query
        builder.HasOne<Map>(p => p.Map)
               .WithOne(p => p.ProductHierarchy)
               .HasForeignKey<ProductHierarchy>(p => p.MapId);
    }
}
