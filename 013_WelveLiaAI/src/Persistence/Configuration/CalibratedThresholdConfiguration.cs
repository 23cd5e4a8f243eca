/*
 * Maps calibrated thresholds, storing direction and confidence as enum names and the user override
 * as a jsonb document, and allows one row per process and metric pair.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Models.CorporateMemoryLearning;

namespace WelveLia.AI.Persistence.Configuration;

public class CalibratedThresholdConfiguration : IEntityTypeConfiguration<CalibratedThreshold>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<CalibratedThreshold> builder)
    {
        builder.ToTable("CalibratedThresholds");
        builder.HasKey(threshold => threshold.Id);
        builder.Property(threshold => threshold.ProcessName).HasMaxLength(512);
        builder.Property(threshold => threshold.MetricName).IsRequired().HasMaxLength(128);
        builder.Property(threshold => threshold.Direction).HasConversion<string>();
        builder.Property(threshold => threshold.Confidence).HasConversion<string>();
        builder.Property(threshold => threshold.UserOverrideJson).HasColumnType("jsonb");
        // Unique across both columns. ProcessName has no IsRequired call, and PostgreSQL treats
        // nulls as distinct by default, so rows whose ProcessName is null do not collide here.
        builder.HasIndex(threshold => new { threshold.ProcessName, threshold.MetricName }).IsUnique();
    }
}
