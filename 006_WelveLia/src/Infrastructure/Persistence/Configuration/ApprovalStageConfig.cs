/*
 * Maps an approval stage with a required name of up to 200 characters, a required order and voting
 * rules, and optional percentage, end time and abstain status. Deleting a template removes its
 * stages, and deleting a stage removes its approvers.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities.ApprovalTemplates;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class ApprovalStageConfig : IEntityTypeConfiguration<ApprovalStage>
{
    public void Configure(EntityTypeBuilder<ApprovalStage> builder)
    {
        builder.HasKey(s => s.Id);
        builder.Property(s => s.StageName).IsRequired().HasMaxLength(200);
        builder.Property(a => a.Order).IsRequired();
        builder.Property(s => s.ApprovalType).IsRequired();
        builder.Property(s => s.LimitApprovalTime).IsRequired();
        builder.Property(s => s.AllowVoteChange).IsRequired();
        builder.Property(s => s.SuccessPrinciple).IsRequired();
        // These three have no IsRequired, so whether they accept null follows the entity's
        // property types.
        builder.Property(s => s.PercentageRequired);
        builder.Property(s => s.EndDateTime);
        builder.Property(s => s.AbstainVoteStatus);
        builder.HasOne(s => s.ApprovalTemplate)
            .WithMany(t => t.Stages)
            .HasForeignKey(s => s.ApprovalTemplateId)
            .OnDelete(DeleteBehavior.Cascade);
        // This describes the same link as ApprovalStageApproverConfig from the stage side, with
        // the same foreign key and cascade.
        builder.HasMany(s => s.Approvers)
            .WithOne(a => a.ApprovalStage)
            .HasForeignKey(a => a.ApprovalStageId)
            .OnDelete(DeleteBehavior.Cascade);
        // The index is not unique, so several stages may share a name.
        builder.HasIndex(s => s.StageName);
    }
}
