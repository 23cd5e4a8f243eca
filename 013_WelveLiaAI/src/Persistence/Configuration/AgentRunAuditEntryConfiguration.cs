/*
 * Maps agent-run audit entries to the AgentRunAuditEntries table, caps the lengths of the text
 * columns, stores the payload as PostgreSQL jsonb, and ties each entry to its agent session.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Persistence.Configuration;

public sealed class AgentRunAuditEntryConfiguration : IEntityTypeConfiguration<AgentRunAuditEntry>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<AgentRunAuditEntry> builder)
    {
        builder.ToTable("AgentRunAuditEntries");
        builder.HasKey(entry => entry.Id);
        builder.Property(entry => entry.EntryType).IsRequired().HasMaxLength(32);
        builder.Property(entry => entry.ToolName).HasMaxLength(128);
        builder.Property(entry => entry.ModelId).HasMaxLength(128);
        builder.Property(entry => entry.Provider).HasMaxLength(64);
        builder.Property(entry => entry.PayloadJson).HasColumnType("jsonb");
        // Restrict means a session that still has audit entries cannot be deleted until those
        // entries are removed.
        builder.HasOne<AgentSessionRecord>()
            .WithMany()
            .HasForeignKey(entry => entry.AgentSessionId)
            .OnDelete(DeleteBehavior.Restrict);
        // Sequence must be unique within a session, so saving a second entry with the same session
        // and sequence number fails.
        builder.HasIndex(entry => new { entry.AgentSessionId, entry.Sequence }).IsUnique();
    }
}
