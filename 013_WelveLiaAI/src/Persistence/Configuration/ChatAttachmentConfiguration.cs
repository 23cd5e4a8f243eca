/*
 * Maps staged chat attachments: each row records a stored file for a session, its owner, what was
 * sniffed from its content, its status, expiry and the job, if any, that consumed it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Persistence.Configuration;

/// <summary>
/// EF Core configuration for the staged chat-attachment row: table name, key,
/// lookup index, jsonb columns for structured payloads and a concurrency token.
/// </summary>
public class ChatAttachmentConfiguration : IEntityTypeConfiguration<ChatAttachment>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<ChatAttachment> builder)
    {
        builder.ToTable("ChatAttachments");

        builder.HasKey(attachment => attachment.Id);

        builder.Property(attachment => attachment.SessionId).IsRequired();
        builder.Property(attachment => attachment.OwnerUserId).IsRequired();
        builder.Property(attachment => attachment.FileName).IsRequired().HasMaxLength(255);
        builder.Property(attachment => attachment.ContentType).IsRequired().HasMaxLength(128);
        builder.Property(attachment => attachment.StoragePath).IsRequired().HasMaxLength(512);

        // The database default of unknown is applied on insert when the property is left at its
        // CLR default.
        builder.Property(attachment => attachment.SniffedKind)
            .IsRequired()
            .HasMaxLength(32)
            .HasDefaultValue("unknown");
        builder.Property(attachment => attachment.SniffedColumnsJson).HasColumnType("jsonb");
        builder.Property(attachment => attachment.PreviewJson).HasColumnType("jsonb");

        // Status is stored as an int column, so changing the enum's numeric values changes how
        // existing rows read.
        builder.Property(attachment => attachment.Status)
            .HasConversion<int>();

        // Concurrency token: two agents picking up the same staged id compete on this column.
        builder.Property(attachment => attachment.ConcurrencyVersion)
            .HasColumnName("ConcurrencyVersion")
            .HasColumnType("bigint")
            .IsConcurrencyToken();

        // The column order serves equality filters on session and status followed by a range on
        // ExpiresAt.
        builder.HasIndex(attachment => new { attachment.SessionId, attachment.Status, attachment.ExpiresAt })
            .HasDatabaseName("IX_ChatAttachments_Session_Status_ExpiresAt");

        // ConsumedByJobId is optional, and Restrict stops a job from being deleted while any
        // attachment still points at it.
        builder.HasOne(attachment => attachment.ConsumedByJob)
            .WithMany()
            .HasForeignKey(attachment => attachment.ConsumedByJobId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
