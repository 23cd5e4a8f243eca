/*
 * Maps ProductPropertyValue by Id; the unique (MapId, PublishedVersionNumber, ElementId) index
 * allows one value per element in each published version, and a separate ElementId index serves
 * lookups by element alone.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Projections.Models.Properties;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class ProductEffectivePropertyValueConfig : IEntityTypeConfiguration<ProductPropertyValue>
{
    public void Configure(EntityTypeBuilder<ProductPropertyValue> builder)
    {
        builder.HasKey(x => x.Id);
        builder.HasIndex(x => new { x.MapId, x.PublishedVersionNumber, x.ElementId }).IsUnique();
        builder.HasIndex(x => new { x.ElementId });
    }
}
