/*
 * Maps an approval template with required template and approval names of up to 255 characters and
 * an optional description of up to 1000; its stages are removed along with it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities.ApprovalTemplates;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class ApprovalTemplateConfig : IEntityTypeConfiguration<ApprovalTemplate>
{
    public void Configure(EntityTypeBuilder<ApprovalTemplate> builder)
    {
        builder.HasKey(at => at.Id);
        builder.Property(at => at.TemplateName).IsRequired().HasMaxLength(255);
        builder.Property(at => at.ApprovalName).IsRequired().HasMaxLength(255);
        builder.Property(at => at.ApprovalDescription).HasMaxLength(1000);
        // Each name is unique on its own, so saving a second template that reuses either name
        // fails in the database.
        builder.HasIndex(at => at.TemplateName).IsUnique();
        builder.HasIndex(at => at.ApprovalName).IsUnique();
        builder.HasMany(at => at.Stages)
            .WithOne(s => s.ApprovalTemplate)
            .HasForeignKey(s => s.ApprovalTemplateId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
