/*
 * Maps alerts raised by comparison rules to their table, with capped severity and title lengths.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Persistence.Configuration;

public sealed class ComparisonRuleAlertConfiguration : IEntityTypeConfiguration<ComparisonRuleAlert>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<ComparisonRuleAlert> builder)
    {
        builder.ToTable("ComparisonRuleAlerts");

        builder.HasKey(alert => alert.Id);
        // Rule id first, then trigger time, serves lookups of one rule's alerts ordered or ranged
        // by time.
        builder.HasIndex(alert => new { alert.ComparisonRuleId, alert.TriggeredAt });

        builder.Property(alert => alert.Severity).HasMaxLength(32);
        builder.Property(alert => alert.Title).HasMaxLength(512);
    }
}
