/*
 * Maps PropertyCascadeEdge by Id with a non-unique index on map, branch, source and target
 * element, so duplicate edges are not blocked by the database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Projections.Models.Properties;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class PropertyCascadeEdgeConfig : IEntityTypeConfiguration<PropertyCascadeEdge>
{
    public void Configure(EntityTypeBuilder<PropertyCascadeEdge> builder)
    {
        builder.HasKey(x => x.Id);
        builder.HasIndex(x => new { x.MapId, x.BranchId, x.FromElementId, x.ToElementId });
    }
}
