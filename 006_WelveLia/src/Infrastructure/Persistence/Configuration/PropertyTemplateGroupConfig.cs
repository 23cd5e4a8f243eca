/*
 * Defines property template groups with caller-assigned ids and unique titles. It also seeds three
 * default groups whose ids come from PropertyTemplateConstants, and the main one is the default
 * group for property templates.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Common;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class PropertyTemplateGroupConfig : IEntityTypeConfiguration<PropertyTemplateGroup>
{
    public void Configure(EntityTypeBuilder<PropertyTemplateGroup> builder)
    {
        builder.HasKey(p => p.Id);
        // Ids are never generated, so each insert must set Id itself, as the seed rows do with
        // constant values.
        builder.Property(p => p.Id)
            .ValueGeneratedNever();
        // Column order puts Id first and Title second, and it only takes effect when the table is
        // created.
        builder.Property(p => p.Id)
            .HasColumnOrder(0);
        builder.Property(p => p.Title)
            .IsRequired()
            .HasColumnOrder(1);
        builder.HasIndex(p => p.Title)
            .IsUnique();
        builder.HasMany(p => p.PropertyTemplates)
            .WithOne(p => p.PropertyTemplateGroup)
            .HasForeignKey(p => p.PropertyTemplateGroupId);
        // Order values 10, 20 and 30 set the sequence of the three seeded groups, and all three
        // are flagged IsDefault.
        builder.HasData(
            new PropertyTemplateGroup()
            {
                Id = PropertyTemplateConstants.MainPropertyTemplateGroupId,
                Title = "Основные",
                Order = 10,
                IsDefault = true
            },
            new PropertyTemplateGroup()
            {
                Id = PropertyTemplateConstants.TmPropertyTemplateGroupId,
                Title = "Монитор задач",
                Order = 20,
                IsDefault = true
            },
            new PropertyTemplateGroup()
            {
                Id = PropertyTemplateConstants.PmPropertyTemplateGroupId,
                Title = "Аналитик процессов",
                Order = 30,
                IsDefault = true
            }
        );
    }
}
