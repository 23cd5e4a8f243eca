/*
 * Maps process snapshots to their table, indexed for lookups by business process and by process,
 * source kind and time window.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Persistence.Configuration;

public class ProcessSnapshotConfiguration : IEntityTypeConfiguration<ProcessSnapshot>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<ProcessSnapshot> builder)
    {
        builder.ToTable("ProcessSnapshots");

        builder.HasKey(snapshot => snapshot.Id);
        builder.HasIndex(snapshot => snapshot.BusinessProcessId);
        // The window index is not unique, so several snapshots may share the same process, source
        // kind and window.
        builder.HasIndex(snapshot => new { snapshot.BusinessProcessId, snapshot.SourceKind, snapshot.WindowFrom, snapshot.WindowTo })
            .HasDatabaseName("ix_processsnapshots_businessprocess_window");

        builder.Property(snapshot => snapshot.SourceKind).HasMaxLength(32);
        builder.Property(snapshot => snapshot.Label).HasMaxLength(256);
    }
}
