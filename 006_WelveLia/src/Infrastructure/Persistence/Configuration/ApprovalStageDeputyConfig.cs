/*
 * Maps a deputy of one approver on one stage; its key adds the deputy to the stage-approver pair,
 * and deputies are deleted with that pair.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities.ApprovalTemplates;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class ApprovalStageDeputyConfig : IEntityTypeConfiguration<ApprovalStageDeputy>
{
    public void Configure(EntityTypeBuilder<ApprovalStageDeputy> builder)
    {
        builder.HasKey(d => new { d.ApprovalStageId, d.ApproverId, d.DeputyId });
        // This two-part foreign key must match ApprovalStageApprover's composite key, stage first
        // and then approver.
        builder.HasOne(d => d.ApprovalStageApprover)
            .WithMany(a => a.Deputies)
            .HasForeignKey(d => new { d.ApprovalStageId, d.ApproverId })
            .OnDelete(DeleteBehavior.Cascade);
        builder.Property(d => d.DeputyId).IsRequired();
    }
}
