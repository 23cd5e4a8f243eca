/*
 * Maps link rows that attach process snapshots to comparison contexts, a many-to-many join held as
 * its own entity with its own Id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Persistence.Configuration;

public class ComparisonSnapshotConfiguration : IEntityTypeConfiguration<ComparisonSnapshot>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<ComparisonSnapshot> builder)
    {
        builder.ToTable("ComparisonSnapshots");

        builder.HasKey(link => link.Id);
        // The unique pair stops the same snapshot from being linked twice to one context.
        builder.HasIndex(link => new { link.ComparisonContextId, link.ProcessSnapshotId })
            .IsUnique()
            .HasDatabaseName("ix_comparisonsnapshots_context_snapshot");
        builder.HasIndex(link => link.ProcessSnapshotId);

        // Deleting a context cascades to its link rows.
        builder.HasOne<ComparisonContext>()
            .WithMany()
            .HasForeignKey(link => link.ComparisonContextId)
            .OnDelete(DeleteBehavior.Cascade);

        // Restrict means a snapshot still linked by any context cannot be deleted until those
        // links are removed.
        builder.HasOne<ProcessSnapshot>()
            .WithMany()
            .HasForeignKey(link => link.ProcessSnapshotId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
