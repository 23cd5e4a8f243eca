/*
 * Maps discovery pipeline runs. The database generates the UUID key, and module and intermediate
 * results are stored as jsonb columns. Each run belongs to a required business process that cannot
 * be deleted while runs refer to it. Two indexes support listing runs newest first, one across all
 * processes and one within a single process.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Models.Discovery;

namespace WelveLia.AI.Persistence.Configuration;

public class DiscoveryPipelineRunConfiguration : IEntityTypeConfiguration<DiscoveryPipelineRun>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<DiscoveryPipelineRun> builder)
    {
        builder.ToTable("DiscoveryPipelineRuns");

        builder.HasKey(run => run.Id);
        builder.Property(run => run.Id).HasDefaultValueSql("gen_random_uuid()");
        // Status is a plain string capped at 20 characters rather than a converted enum, so any
        // value written must fit that length.
        builder.Property(run => run.Status).IsRequired().HasMaxLength(20);
        builder.Property(run => run.ModuleResults).HasColumnType("jsonb");
        builder.Property(run => run.EnrichedDfgJson).HasColumnType("jsonb");
        builder.Property(run => run.PerformanceResultsJson).HasColumnType("jsonb");
        builder.Property(run => run.CompletenessReportJson).HasColumnType("jsonb");
        builder.Property(run => run.StableLayoutModelJson).HasColumnType("jsonb");
        builder.Property(run => run.DataSourceType).HasMaxLength(50);
        builder.Property(run => run.ProcessName).HasMaxLength(200);
        // BusinessProcessId: required FK to parent scope. Restrict on delete, so a parent
        // process that still has run history cannot be removed.
        builder.Property(run => run.BusinessProcessId).IsRequired();
        builder.HasOne(run => run.BusinessProcess)
            .WithMany()
            .HasForeignKey(run => run.BusinessProcessId)
            .OnDelete(DeleteBehavior.Restrict);

        // Trigger source is persisted as the enum's string name (matches the
        // `HasConversion<string>()` style used elsewhere).
        builder.Property(run => run.TriggerSource).IsRequired().HasConversion<string>().HasMaxLength(32);

        builder.HasIndex(run => run.StartedAt).IsDescending();
        // Ascending on BusinessProcessId and descending on StartedAt, so a query filtered to one
        // process and ordered newest first can read rows in index order. The single-column index
        // above covers the same ordering across all processes.
        builder.HasIndex(run => new { run.BusinessProcessId, run.StartedAt })
            .IsDescending(false, true);
    }
}
