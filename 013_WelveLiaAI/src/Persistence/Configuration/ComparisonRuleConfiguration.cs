/*
 * Maps comparison rules to their table; status, trigger and the other mode-like fields are short
 * strings capped at 32 characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Persistence.Configuration;

public sealed class ComparisonRuleConfiguration : IEntityTypeConfiguration<ComparisonRule>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<ComparisonRule> builder)
    {
        builder.ToTable("ComparisonRules");

        builder.HasKey(rule => rule.Id);
        // Serves filtering a process's rules by status and trigger together; a query on status
        // alone cannot use the leading column.
        builder.HasIndex(rule => new { rule.BusinessProcessId, rule.Status, rule.Trigger });

        builder.Property(rule => rule.Name).HasMaxLength(256);
        builder.Property(rule => rule.Source).HasMaxLength(32);
        builder.Property(rule => rule.Status).HasMaxLength(32);
        builder.Property(rule => rule.Trigger).HasMaxLength(32);
        builder.Property(rule => rule.BaselineMode).HasMaxLength(32);
        builder.Property(rule => rule.Notify).HasMaxLength(32);
        builder.Property(rule => rule.Severity).HasMaxLength(32);
        builder.Property(rule => rule.ScheduleInterval).HasMaxLength(32);
    }
}
