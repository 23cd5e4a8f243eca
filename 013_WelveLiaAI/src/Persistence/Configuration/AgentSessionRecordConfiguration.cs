/*
 * Maps agent sessions to the AgentSessions table and indexes them for listing by business process
 * and agent. Sessions can form a parent/child tree, and an optional idempotency token is kept
 * unique for each agent and process.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Persistence.Configuration;

public sealed class AgentSessionRecordConfiguration : IEntityTypeConfiguration<AgentSessionRecord>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<AgentSessionRecord> builder)
    {
        builder.ToTable("AgentSessions");
        builder.HasKey(record => record.Id);
        builder.Property(record => record.AgentId).IsRequired().HasMaxLength(64);
        builder.Property(record => record.Status).IsRequired().HasMaxLength(16);
        builder.Property(record => record.EntryPoint).IsRequired().HasMaxLength(32);
        builder.Property(record => record.IdempotencyToken).HasMaxLength(128);
        builder.Property(record => record.SessionJson).HasColumnType("jsonb");
        builder.Property(record => record.FinalText).HasColumnType("text");
        // BusinessProcessId is sorted ascending and StartedAt descending, which matches listing a
        // process's sessions newest first.
        builder.HasIndex(record => new { record.BusinessProcessId, record.StartedAt }).IsDescending(false, true);
        builder.HasIndex(record => record.AgentId);
        // A session can point to another session as its parent. Restrict blocks deleting a parent
        // while child sessions still reference it.
        builder.HasOne<AgentSessionRecord>()
            .WithMany()
            .HasForeignKey(record => record.ParentSessionId)
            .OnDelete(DeleteBehavior.Restrict);
        // Rows without a parent are left out of this partial index.
        builder.HasIndex(record => record.ParentSessionId).HasFilter("\"ParentSessionId\" IS NOT NULL");
        // A token may appear only once for a given agent and process. Rows with a null token are
        // excluded by the filter, so any number of sessions without a token are allowed.
        builder.HasIndex(record => new { record.AgentId, record.BusinessProcessId, record.IdempotencyToken })
            .HasFilter("\"IdempotencyToken\" IS NOT NULL")
            .IsUnique();
    }
}
