/*
 * Maps ProductObjectInstanceSnapshot by Id, allowing one snapshot per node in each published
 * version of a map, with a second index for reading a whole version at once and explicit index
 * names.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Projections.Models.Properties;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class ProductObjectInstanceSnapshotConfig : IEntityTypeConfiguration<ProductObjectInstanceSnapshot>
{
    public void Configure(EntityTypeBuilder<ProductObjectInstanceSnapshot> builder)
    {
        builder.HasKey(x => x.Id);

        builder.HasIndex(x => new { x.MapId, x.PublishedVersionNumber, x.NodeId })
            .IsUnique()
            .HasDatabaseName("IX_ProductObjectInstanceSnapshot_MapId_Version_Node");

        builder.HasIndex(x => new { x.MapId, x.PublishedVersionNumber })
            .HasDatabaseName("IX_ProductObjectInstanceSnapshot_MapId_Version");

        // EF leaves this column out of the insert when the property holds its CLR default, so the
        // database stamps the current time.
        builder.Property(x => x.SnapshotCreatedAt)
            .HasDefaultValueSql("CURRENT_TIMESTAMP");
    }
}
