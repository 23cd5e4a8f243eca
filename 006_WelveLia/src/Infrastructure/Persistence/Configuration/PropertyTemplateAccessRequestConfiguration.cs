/*
 * Links property template access requests to their template, deleting them along with it, and
 * allows one request per requester, role and template.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities.Share;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;

namespace WelveLia.Infrastructure.Persistence.Configuration;

/// <summary>
/// Конфигурация разреешения доступа к шаблону свойств
/// </summary>
public class PropertyTemplateAccessRequestConfiguration : IEntityTypeConfiguration<PropertyTemplateAccessRequest>
{
    /// <summary>
    /// Настроить
    /// </summary>
    /// <param name="builder">Строитель сущности.</param>
    public void Configure(EntityTypeBuilder<PropertyTemplateAccessRequest> builder)
    {
        builder.HasOne(p => p.PropertyTemplate)
            .WithMany(p => p.AccessRequests)
            .HasForeignKey(p => p.PropertyTemplateId)
            .OnDelete(DeleteBehavior.Cascade);

        // A repeat request with the same three values is rejected by the database on save.
        builder.HasIndex(p => new { p.PropertyTemplateId, p.Role, p.RequestedBy })
            .IsUnique();
    }
}
