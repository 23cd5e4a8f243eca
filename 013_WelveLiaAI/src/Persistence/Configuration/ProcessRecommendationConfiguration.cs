/*
 * Maps ProcessRecommendation to the ProcessRecommendations table, bounding string lengths and
 * requiring the key, type, title and status.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Persistence.Configuration;

/// <summary>
/// EF Core configuration for <see cref="ProcessRecommendation"/>.
/// </summary>
public sealed class ProcessRecommendationConfiguration : IEntityTypeConfiguration<ProcessRecommendation>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<ProcessRecommendation> builder)
    {
        builder.ToTable("ProcessRecommendations");
        builder.HasKey(r => r.Id);

        builder.Property(r => r.RecommendationKey)
            .IsRequired()
            .HasMaxLength(256);

        builder.Property(r => r.Type)
            .IsRequired()
            .HasMaxLength(32);

        builder.Property(r => r.TargetActivity)
            .HasMaxLength(512);

        builder.Property(r => r.Title)
            .IsRequired()
            .HasMaxLength(512);

        builder.Property(r => r.Status)
            .IsRequired()
            .HasMaxLength(32);

        builder.Property(r => r.BaselineMetricName)
            .HasMaxLength(128);

        builder.Property(r => r.EffectVerdict)
            .HasMaxLength(32);

        // This composite index is not unique, so the same RecommendationKey may appear more than
        // once for a business process; it serves lookups by process alone or by process and key,
        // since BusinessProcessId leads.
        builder.HasIndex(r => new { r.BusinessProcessId, r.RecommendationKey });
    }
}
