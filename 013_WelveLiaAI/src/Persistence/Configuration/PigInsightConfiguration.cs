/*
 * Maps PigInsight to the PigInsights table. Each insight belongs to a process map and is
 * identified within it by a FindingKey. It holds text for category, surface, severity, title,
 * description and recommendations, plus a jsonb evidence bundle. Surface, Status and Source have
 * database defaults. Three composite indexes end in LastSeenAt, so a filtered list can be read in
 * recency order.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Models.Graph;

namespace WelveLia.AI.Persistence.Configuration;

public class PigInsightConfiguration : IEntityTypeConfiguration<PigInsight>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<PigInsight> builder)
    {
        builder.ToTable("PigInsights");
        builder.HasKey(insight => insight.Id);

        builder.Property(insight => insight.Category)
            .IsRequired()
            .HasMaxLength(64);

        // "Process" is a database column default, and the snapshot table gives Surface the same
        // default. Status falls back to "Active" and Source to "Pipeline" in the same way.
        builder.Property(insight => insight.Surface)
            .IsRequired()
            .HasMaxLength(32)
            .HasDefaultValue("Process");

        builder.Property(insight => insight.Severity)
            .IsRequired()
            .HasMaxLength(16);

        builder.Property(insight => insight.Title)
            .IsRequired()
            .HasMaxLength(256);

        builder.Property(insight => insight.Description)
            .IsRequired();

        builder.Property(insight => insight.Recommendations)
            .HasColumnType("text");

        builder.Property(insight => insight.RelatedEntityId)
            .HasMaxLength(256);

        builder.Property(insight => insight.ProcessName)
            .HasMaxLength(512);

        builder.Property(insight => insight.IsDismissed)
            .HasDefaultValue(false);

        // FindingKey has the same 200-character limit here as on snapshots and suppression rules,
        // so a key stored in this table also fits in those.
        builder.Property(insight => insight.FindingKey)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(insight => insight.Status)
            .IsRequired()
            .HasMaxLength(16)
            .HasDefaultValue("Active");

        // If OccurrenceCount is left at 0 on insert, EF Core does not send it and the database
        // stores 1.
        builder.Property(insight => insight.OccurrenceCount)
            .HasDefaultValue(1);

        builder.Property(insight => insight.Source)
            .IsRequired()
            .HasMaxLength(32)
            .HasDefaultValue("Pipeline");

        // jsonb so the evidence bundle stays queryable rather than an opaque blob.
        builder.Property(insight => insight.EvidenceJson)
            .HasColumnType("jsonb");

        builder.HasIndex(insight => insight.ProcessMapId);

        builder.HasIndex(insight => insight.DiscoveryContextId);

        builder.HasIndex(insight => insight.ProcessName);

        // Each of these three indexes ends in LastSeenAt, so once the leading columns are
        // filtered, the matching rows are already ordered by LastSeenAt.
        builder.HasIndex(insight => new { insight.Status, insight.LastSeenAt });

        builder.HasIndex(insight => new { insight.Severity, insight.LastSeenAt });

        builder.HasIndex(insight => new { insight.Surface, insight.Status, insight.LastSeenAt });

        // One row per (map, finding).
        builder.HasIndex(insight => new { insight.ProcessMapId, insight.FindingKey })
            .IsUnique();

        // Because (ProcessMapId, FindingKey) is unique, inserting the same finding again for the
        // same map fails, and an existing row has to be updated instead. Deleting the map deletes
        // its insights.
        builder.HasOne(insight => insight.ProcessMap)
            .WithMany()
            .HasForeignKey(insight => insight.ProcessMapId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
