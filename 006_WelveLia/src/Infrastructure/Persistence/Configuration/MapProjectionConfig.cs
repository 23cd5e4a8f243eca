using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Projections.Models;
using System.Text.Json;

namespace WelveLia.Infrastructure.Persistence.Configuration;
/// <summary>
/// One projection row per map and branch; the pair is the key.
/// </summary>
public class MapProjectionConfig : IEntityTypeConfiguration<MapProjection>
{
    public void Configure(EntityTypeBuilder<MapProjection> builder)
    {
        builder.HasKey(p => new { p.MapId, p.BranchId });

        // Soft-deleted projections are hidden from every query on this set unless filters are
        // ignored.
        builder.HasQueryFilter(p => !p.IsDeleted);

        builder.HasIndex(p => new { p.MapId, p.LastUpdatedAt });

        // Optimistic concurrency token for the OTHER direction in ViewState
        // sync: the viewer PATCHes its own view bag while reading
        // a 10s-cached projection, so without this token a concurrent
        // PATCH from another editor would silently win against ours.
        builder.Property(e => e.ConcurrencyVersion)
            .HasColumnName("ConcurrencyVersion")
            .HasColumnType("bigint")
            .HasDefaultValue(0L) // as its migration adds it; the projection handlers' INSERTs leave it out
            .IsConcurrencyToken();

        // Mappings for JSONB columns using System.Text.Json conversion
        builder.Property(e => e.Nodes)
               .HasColumnType("jsonb")
               .HasConversion<string>(
                   v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null),
                   v => JsonSerializer.Deserialize<List<MapNodeDto>>(v, (JsonSerializerOptions?)null) ?? new List<MapNodeDto>()
               );

        // Same conversion as Nodes: a stored JSON null reads back as an empty list.
        builder.Property(e => e.Connectors)
               .HasColumnType("jsonb")
               .HasConversion<string>(
                   v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null),
                   v => JsonSerializer.Deserialize<List<MapConnectorDto>>(v, (JsonSerializerOptions?)null) ?? new List<MapConnectorDto>()
               );

          builder.Property(e => e.Callouts)
               .HasColumnType("jsonb")
               .HasConversion<string>(
                   v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null),
                   v => JsonSerializer.Deserialize<List<MapCalloutDto>>(v, (JsonSerializerOptions?)null) ?? new List<MapCalloutDto>()
               );
    }
}

/// <summary>
/// Child lookups are per branch, but the unique index leaves BranchId out, so only one active edge
/// per child is allowed across all branches. Soft-deleted edges are exempt, so a child can be
/// linked again after its edge is soft-deleted.
/// </summary>
public class MapLinkEdgeConfig : IEntityTypeConfiguration<MapLinkEdge>
{
    public void Configure(EntityTypeBuilder<MapLinkEdge> builder)
    {
        builder.HasKey(x => x.Id);
        builder.HasIndex(x => new { x.ParentMapId, x.BranchId });
        builder.HasIndex(x => new { x.ChildMapId, x.BranchId });

        // Filtered unique index on the child map. Two PublishedMaps can
        // not link to the same child map — prevents the silent duplicate
        // edge bug where backfill (or accidental re-upload of the same
        // process tree) creates two cards linking to one child.
        builder
            .HasIndex(x => x.ChildMapId)
            .IsUnique()
            .HasFilter("\"IsDeleted\" = false")
            .HasDatabaseName("IX_MapLinkEdges_ChildMapId_Active_Unique");
    }
}

/// <summary>
/// The quoted "IsDeleted" in the filter keeps PostgreSQL from folding it to lowercase; if the
/// column is renamed, this raw SQL must change too.
/// </summary>
public class ProductLinkEdgeConfig : IEntityTypeConfiguration<ProductLinkEdge>
{
    public void Configure(EntityTypeBuilder<ProductLinkEdge> builder)
    {
        builder.HasKey(x => x.Id);
        builder.HasIndex(x => new { x.ParentMapId, x.BranchId });
        builder.HasIndex(x => new { x.ChildMapId, x.BranchId });

        // Same single-direction filtered unique index as MapLinkEdge.
        builder
            .HasIndex(x => x.ChildMapId)
            .IsUnique()
            .HasFilter("\"IsDeleted\" = false")
            .HasDatabaseName("IX_ProductLinkEdges_ChildMapId_Active_Unique");
    }
}

/// <summary>
/// There is no unique index here, so many maps may reference the same map.
/// </summary>
public class MapReferenceEdgeConfig : IEntityTypeConfiguration<MapReferenceEdge>
{
    public void Configure(EntityTypeBuilder<MapReferenceEdge> builder)
    {
        builder.HasKey(x => x.Id);
        builder.HasIndex(x => new { x.ParentMapId, x.BranchId });
        builder.HasIndex(x => new { x.ReferencedMapId, x.BranchId });
    }
}
