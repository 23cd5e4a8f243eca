/*
 * Links property template shares to their template with cascading delete and allows each role to
 * be granted to a given SharedTo value only once per template.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities.Share;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;

namespace WelveLia.Infrastructure.Persistence.Configuration;

/// <summary>
/// Конфигурация разреешения доступа к шаблону свойств
/// </summary>
public class PropertyTemplateShareConfiguration : IEntityTypeConfiguration<PropertyTemplateShare>
{
    /// <summary>
    /// Настроить
    /// </summary>
    /// <param name="builder">Строитель сущности.</param>
    public void Configure(EntityTypeBuilder<PropertyTemplateShare> builder)
    {
        builder.HasOne(p => p.PropertyTemplate)
            .WithMany(p => p.Shares)
            .HasForeignKey(p => p.PropertyTemplateId)
            .OnDelete(DeleteBehavior.Cascade);

        // A duplicate grant fails on save with a unique constraint error rather than creating a
        // second row.
        builder.HasIndex(p => new { p.PropertyTemplateId, p.Role, p.SharedTo })
            .IsUnique();
    }
}
