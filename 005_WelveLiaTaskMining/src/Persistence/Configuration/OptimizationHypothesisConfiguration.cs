/*
 * Maps optimization hypotheses to their table, storing the proposal as PostgreSQL jsonb and tying
 * each row to a run.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.TaskMining.Models;

namespace WelveLia.TaskMining.Persistence.Configuration;

public sealed class OptimizationHypothesisConfiguration : IEntityTypeConfiguration<OptimizationHypothesisRecord>
{
    public void Configure(EntityTypeBuilder<OptimizationHypothesisRecord> builder)
    {
        builder.ToTable("OptimizationHypotheses");
        builder.HasKey(value => value.Id);
        builder.Property(value => value.ProposalJson).HasColumnType("jsonb");
        // The relationship has no navigation property on either side, and deleting a run cascades
        // to its hypotheses.
        builder.HasOne<TaskMiningRun>()
            .WithMany()
            .HasForeignKey(value => value.RunId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
