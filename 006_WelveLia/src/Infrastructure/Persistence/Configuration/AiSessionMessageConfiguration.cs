/*
 * Maps AI session messages with a required session link, role and creation time, the content type
 * stored as text, length-bounded tool-call fields and an index for reading one session's messages
 * by time. The session relationship repeats the one declared from the session side, so a change to
 * either declaration has to be mirrored in the other.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.Gpt.Entities;
using WelveLia.Domain.Gpt.Enums;

namespace WelveLia.Infrastructure.Persistence.Configuration;

/// <summary>
/// Конфигурация сообщения в сессии
/// </summary>
public class AiSessionMessageConfiguration : IEntityTypeConfiguration<AiSessionMessage>
{
    /// <summary>
    /// Настроить
    /// </summary>
    /// <param name="builder">Строитель сущности.</param>
    public void Configure(EntityTypeBuilder<AiSessionMessage> builder)
    {
        builder.HasKey(m => m.Id);

        // Ids are assigned by the application, never generated.
        builder.Property(m => m.Id).ValueGeneratedNever();

        builder.Property(m => m.SessionId)
            .IsRequired();

        builder.Property(m => m.Role)
            .IsRequired();

        builder.Property(m => m.CreatedOn)
            .IsRequired();

        // The enum is saved by member name, for example Text, in at most 50 characters, with Text
        // as the column default.
        builder.Property(m => m.ContentType)
            .HasConversion<string>()
            .HasMaxLength(50)
            .HasDefaultValue(MessageContentType.Text);

        builder.Property(m => m.ToolCallId)
            .HasMaxLength(100);

        builder.Property(m => m.ToolName)
            .HasMaxLength(200);

        builder.HasOne(m => m.Session)
            .WithMany(s => s.Messages)
            .HasForeignKey(m => m.SessionId)
            .OnDelete(DeleteBehavior.Cascade);

        // The composite index suits filtering by SessionId and ordering by CreatedOn.
        builder.HasIndex(m => new { m.SessionId, m.CreatedOn });
    }
}
