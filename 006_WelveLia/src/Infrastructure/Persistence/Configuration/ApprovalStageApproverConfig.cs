/*
 * Maps the stage-approver link for Entity Framework Core, keyed by stage and approver together,
 * with a required order and cascade removal when the stage is deleted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities.ApprovalTemplates;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class ApprovalStageApproverConfig : IEntityTypeConfiguration<ApprovalStageApprover>
{
    public void Configure(EntityTypeBuilder<ApprovalStageApprover> builder) 
    {
        // An approver can appear only once per stage but may sit on other stages.
        builder.HasKey(a => new { a.ApprovalStageId, a.ApproverId});
        builder.HasOne(a => a.ApprovalStage)
            .WithMany(s => s.Approvers)
            .HasForeignKey(a => a.ApprovalStageId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.Property(a => a.Order).IsRequired();
    }
}
