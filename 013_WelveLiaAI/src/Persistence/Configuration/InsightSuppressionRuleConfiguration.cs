/*
 * Maps InsightSuppressionRule to the InsightSuppressionRules table. Each rule can hold a finding
 * key, a category and a related entity ID, and its Action, Reason, Source and Status are stored as
 * text. Every rule must belong to one business process and one owner user.
 */
using WelveLia.AI.Models.Graph;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WelveLia.AI.Persistence.Configuration;

public class InsightSuppressionRuleConfiguration : IEntityTypeConfiguration<InsightSuppressionRule>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<InsightSuppressionRule> builder)
    {
        builder.ToTable("InsightSuppressionRules");

        builder.HasKey(rule => rule.Id);
        builder.Property(rule => rule.FindingKey).HasMaxLength(200);
        builder.Property(rule => rule.Category).HasMaxLength(64);
        builder.Property(rule => rule.RelatedEntityId).HasMaxLength(256);
        // HasConversion<string>() writes these four properties as their string form instead of
        // numbers, so each stored value must fit in a 32-character column.
        builder.Property(rule => rule.Action).HasConversion<string>().HasMaxLength(32);
        builder.Property(rule => rule.Reason).HasConversion<string>().HasMaxLength(32);
        builder.Property(rule => rule.Source).HasConversion<string>().HasMaxLength(32);
        builder.Property(rule => rule.Status).HasConversion<string>().HasMaxLength(32);

        builder.Property(rule => rule.BusinessProcessId)
            .IsRequired();

        // Restrict means a business process cannot be deleted while any rule still refers to it.
        builder.HasOne(rule => rule.BusinessProcess)
            .WithMany()
            .HasForeignKey(rule => rule.BusinessProcessId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.Property(rule => rule.OwnerUserId)
            .IsRequired();
        // Both indexes start with BusinessProcessId, so a lookup inside one process can narrow
        // further by Status or by FindingKey.
        builder.HasIndex(rule => new { rule.BusinessProcessId, rule.Status });
        builder.HasIndex(rule => new { rule.BusinessProcessId, rule.FindingKey });
    }
}
