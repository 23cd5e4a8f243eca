/*
 * Maps PigInsightSnapshot to the PigInsightSnapshots table. It holds the same finding fields as
 * PigInsight, with the same lengths and the same Surface default, plus the status at the time of
 * the run. Each row is tied to an InsightId and a BusinessProcessId and carries a RunAt, so one
 * finding or one whole process can be read across runs.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Models.Graph;

namespace WelveLia.AI.Persistence.Configuration;

public class PigInsightSnapshotConfiguration : IEntityTypeConfiguration<PigInsightSnapshot>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<PigInsightSnapshot> builder)
    {
        builder.ToTable("PigInsightSnapshots");
        builder.HasKey(snapshot => snapshot.Id);

        // StatusAtRun allows 16 characters, the same limit as PigInsight.Status, so any status
        // value an insight can hold fits here.
        builder.Property(snapshot => snapshot.StatusAtRun)
            .IsRequired()
            .HasMaxLength(16);

        builder.Property(snapshot => snapshot.FindingKey)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(snapshot => snapshot.Category)
            .IsRequired()
            .HasMaxLength(64);

        builder.Property(snapshot => snapshot.Surface)
            .IsRequired()
            .HasMaxLength(32)
            .HasDefaultValue("Process");

        builder.Property(snapshot => snapshot.Severity)
            .IsRequired()
            .HasMaxLength(16);

        builder.Property(snapshot => snapshot.Title)
            .IsRequired()
            .HasMaxLength(256);

        builder.Property(snapshot => snapshot.Description)
            .IsRequired();

        builder.Property(snapshot => snapshot.Recommendations)
            .HasColumnType("text");

        builder.Property(snapshot => snapshot.RelatedEntityId)
            .HasMaxLength(256);

        // EvidenceJson is jsonb, like the column on PigInsight, so evidence copied from an insight
        // keeps the same column type.
        builder.Property(snapshot => snapshot.EvidenceJson)
            .HasColumnType("jsonb");

        // (InsightId, RunAt) drives per-finding trajectory reads; the
        // (BusinessProcessId, RunAt) index drives per-process trend reads.
        builder.HasIndex(snapshot => new { snapshot.InsightId, snapshot.RunAt });

        builder.HasIndex(snapshot => new { snapshot.BusinessProcessId, snapshot.RunAt });

        // SetNull keeps a snapshot when its insight is deleted and only clears InsightId. Such
        // rows still count in the per-process (BusinessProcessId, RunAt) reads, but no longer
        // appear when reading by insight.
        builder.HasOne(snapshot => snapshot.Insight)
            .WithMany()
            .HasForeignKey(snapshot => snapshot.InsightId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
