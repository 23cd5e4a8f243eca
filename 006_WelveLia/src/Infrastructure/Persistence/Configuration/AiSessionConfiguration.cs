/*
 * Maps the AI session entity with an application-assigned key, a jsonb state column, a cascading
 * one-to-many link to its messages and a soft-delete filter that hides sessions marked as deleted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.Gpt.Entities;
using WelveLia.Domain.Gpt.Enums;

namespace WelveLia.Infrastructure.Persistence.Configuration;

/// <summary>
/// Конфигурация сессии
/// </summary>
public class AiSessionConfiguration : IEntityTypeConfiguration<AiSession>
{
    /// <summary>
    /// Настроить
    /// </summary>
    /// <param name="builder">Строитель сущности.</param>
    public void Configure(EntityTypeBuilder<AiSession> builder)
    {
        builder.HasKey(s => s.Id);

        // Neither EF nor the database generates Ids here, so each session needs its Id set in code
        // before insert.
        builder.Property(s => s.Id).ValueGeneratedNever();

        builder.Property(m => m.CreatedBy)
            .IsRequired();

        builder.Property(m => m.CreatedOn)
            .IsRequired();
        // jsonb is a PostgreSQL type, so StateJson must hold valid JSON or the insert is rejected.
        builder.Property(m => m.StateJson)
            .HasColumnType("jsonb");


        builder.HasMany(s => s.Messages)
            .WithOne(m => m.Session)
            .HasForeignKey(m => m.SessionId)
            .OnDelete(DeleteBehavior.Cascade);

        // A session counts as deleted once either DeletedBy or DeletedOn is set, and it then drops
        // out of every query unless IgnoreQueryFilters is used.
        builder.HasQueryFilter(s => s.DeletedBy == null && s.DeletedOn == null);
    }
}
