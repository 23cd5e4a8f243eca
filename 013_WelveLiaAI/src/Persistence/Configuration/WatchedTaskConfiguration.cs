/*
 * Maps WatchedTask to the WatchedTasks table with a bigint optimistic concurrency token and
 * indexes filtered to rows whose Status is the text 'active'.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Persistence.Configuration;

/// <summary>
/// EF Core configuration for <see cref="WatchedTask"/>.
/// </summary>
public class WatchedTaskConfiguration : IEntityTypeConfiguration<WatchedTask>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<WatchedTask> builder)
    {
        builder.ToTable("WatchedTasks");

        builder.HasKey(t => t.Id);

        builder.Property(t => t.ConcurrencyVersion)
            .HasColumnName("ConcurrencyVersion")
            .HasColumnType("bigint")
            .IsConcurrencyToken();

        // Partial indexes (raw SQL in DB; constants here must stay in sync).
        builder.HasIndex(t => t.NextCheckAt)
            .HasFilter("\"Status\" = 'active'")
            .HasDatabaseName("ix_watchedtasks_active_nextcheck");

        // Unique only among active rows, so a task type and external id pair can be watched once
        // at a time, while any number of non-active rows with the same pair may remain.
        builder.HasIndex(t => new { t.TaskType, t.ExternalTaskId })
            .IsUnique()
            .HasFilter("\"Status\" = 'active'")
            .HasDatabaseName("ix_watchedtasks_type_externalid");

        builder.HasIndex(t => t.ConversationId);
    }
}
