/*
 * Maps cluster rows and their event text rows to tables keyed by Id, with indexes for fetching
 * them by run.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.TaskMining.Models;

namespace WelveLia.TaskMining.Persistence.Configuration;

public class ClusterRecordConfiguration : IEntityTypeConfiguration<ClusterRecord>
{
    public void Configure(EntityTypeBuilder<ClusterRecord> builder)
    {
        builder.ToTable("Clusters");
        builder.HasKey(cluster => cluster.Id);
        builder.HasIndex(cluster => cluster.RunId);
        // Stored as a PostgreSQL text array, so the samples stay inside the cluster row.
        builder.Property(cluster => cluster.SampleEventTexts).HasColumnType("text[]");
    }
}

public class ClusterEventTextRecordConfiguration : IEntityTypeConfiguration<ClusterEventTextRecord>
{
    public void Configure(EntityTypeBuilder<ClusterEventTextRecord> builder)
    {
        builder.ToTable("ClusterEventTexts");
        builder.HasKey(eventText => eventText.Id);
        // RunId leads this composite index, so it also serves queries that filter by run alone.
        builder.HasIndex(eventText => new { eventText.RunId, eventText.ClusterLocalId });
    }
}
