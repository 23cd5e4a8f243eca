/*
 * Maps runs to the Runs table keyed by Id, with quality metrics and default parameters held as
 * PostgreSQL jsonb columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.TaskMining.Models;

namespace WelveLia.TaskMining.Persistence.Configuration;

public class TaskMiningRunConfiguration : IEntityTypeConfiguration<TaskMiningRun>
{
    public void Configure(EntityTypeBuilder<TaskMiningRun> builder)
    {
        builder.ToTable("Runs");
        builder.HasKey(run => run.Id);
        builder.Property(run => run.QualityMetricsJson).HasColumnType("jsonb");
        builder.Property(run => run.DefaultParamsJson).HasColumnType("jsonb");
    }
}
