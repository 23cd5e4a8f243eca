/*
 * Links each query template to an additional field through AdditionalFieldId, and that field lists
 * the template in AdditionalQueryTemplates.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class QueryTemplateConfig : IEntityTypeConfiguration<QueryTemplate>
{
    public void Configure(EntityTypeBuilder<QueryTemplate> builder)
    {
        // No delete behavior is set, so EF Core's convention decides it.
        builder.HasOne(g => g.AdditionalField)
            .WithMany(g => g.AdditionalQueryTemplates)
            .HasForeignKey(g => g.AdditionalFieldId);
    }
}
