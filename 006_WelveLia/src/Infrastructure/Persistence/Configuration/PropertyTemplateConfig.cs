/*
 * Configures the relationships of PropertyTemplate. A template owns its values, has an optional
 * parent value template, and has a one-to-one dataset link and notation elements. It also belongs
 * to a property template group, with defaults for that group and for Order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Common;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class PropertyTemplateConfig : IEntityTypeConfiguration<PropertyTemplate>
{
    public void Configure(EntityTypeBuilder<PropertyTemplate> builder)
    {
        builder.HasMany(t => t.Values)
            .WithOne(g => g.PropertyTemplate)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasOne(t => t.ParentValueTemplate)
            .WithMany(g => g.PropertyTemplates)
            .OnDelete(DeleteBehavior.Cascade);
        // WithOne has no navigation back and the key lives on DataSetPropertyTemplate, so deleting
        // a template deletes its dataset link.
        builder.HasOne(t => t.DataSetPropertyTemplate)
            .WithOne()
            .HasForeignKey<DataSetPropertyTemplate>(link => link.PropertyTemplateId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(t => t.NotationElements)
            .WithMany(g => g.PropertyTemplates);
        builder
            .HasOne(p => p.PropertyTemplateGroup)
            .WithMany(g => g.PropertyTemplates)
            .HasForeignKey(p => p.PropertyTemplateGroupId);
        // When the property holds its CLR default on insert, the database default applies. This
        // places the template in the main group seeded by PropertyTemplateGroupConfig, and Order
        // likewise falls back to 0.
        builder.Property(p => p.PropertyTemplateGroupId)
            .IsRequired()
            .HasDefaultValue(PropertyTemplateConstants.MainPropertyTemplateGroupId);
        builder.Property(p => p.Order)
            .IsRequired()
            .HasDefaultValue(0);
    }
}
