using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Models;

namespace WelveLia.AI.Persistence.Configuration;

/// <summary>
/// EF configuration for the fragment-to-node consumption map. The key is composite
/// (fragment, node); deleting a fragment cascades to its map rows.
/// </summary>
public class FragmentNodeMapConfiguration : IEntityTypeConfiguration<FragmentNodeMap>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<FragmentNodeMap> builder)
    {
        builder.ToTable("FragmentNodeMap");

        // The composite key lets a fragment map to a given node only once.
        builder.HasKey(m => new { m.FragmentId, m.NodeId });

        // EF omits CreatedAt from the insert only while it holds its CLR default; only then does
        // now() fill it.
        builder.Property(m => m.CreatedAt)
            .HasDefaultValueSql("now()");

        builder.Property(m => m.Confidence)
            .HasColumnType("real");

        builder.HasOne(m => m.Fragment)
            .WithMany() // provenance-only nav; no reverse collection
            .HasForeignKey(m => m.FragmentId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasIndex(m => m.FragmentId);
        // NodeId is the second key column, so lookups by node need this separate index.
        builder.HasIndex(m => m.NodeId);
    }
}
