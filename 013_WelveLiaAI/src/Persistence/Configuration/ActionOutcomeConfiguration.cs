/*
 * Maps action outcomes to the ActionOutcomes table. Process name, recommendation text and
 * recommendation type are required and length-capped. The taken action, measured result and metric
 * name are optional. Status is stored as its enum name, and separate non-unique indexes on process
 * name and status support filtering.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Models.CorporateMemoryLearning;

namespace WelveLia.AI.Persistence.Configuration;

public class ActionOutcomeConfiguration : IEntityTypeConfiguration<ActionOutcome>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<ActionOutcome> builder)
    {
        builder.ToTable("ActionOutcomes");
        builder.HasKey(outcome => outcome.Id);
        builder.Property(outcome => outcome.ProcessName).IsRequired().HasMaxLength(512);
        builder.Property(outcome => outcome.Recommendation).IsRequired().HasMaxLength(2000);
        builder.Property(outcome => outcome.RecommendationType).IsRequired().HasMaxLength(128);
        // ActionTaken, MeasuredResult and MetricName have no IsRequired call, so whether they
        // accept nulls follows the property types on the entity.
        builder.Property(outcome => outcome.ActionTaken).HasMaxLength(2000);
        builder.Property(outcome => outcome.MeasuredResult).HasMaxLength(2000);
        builder.Property(outcome => outcome.MetricName).HasMaxLength(128);
        // String conversion (not int) — stable column values, easier to query ad-hoc.
        builder.Property(outcome => outcome.Status).HasConversion<string>();
        builder.HasIndex(outcome => outcome.ProcessName);
        builder.HasIndex(outcome => outcome.Status);
    }
}
