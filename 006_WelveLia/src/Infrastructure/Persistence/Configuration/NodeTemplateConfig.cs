/*
 * Links each node template to one level, and many-to-many to property templates through a join
 * table that EF Core creates by convention.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class NodeTemplateConfig : IEntityTypeConfiguration<NodeTemplate>
{
    public void Configure(EntityTypeBuilder<NodeTemplate> builder)
    {
        builder.HasOne(t => t.Level)
            .WithMany(g => g.Templates);
        builder.HasMany(t => t.PropertyTemplates)
            .WithMany(g => g.NodeTemplates);
    }
}
