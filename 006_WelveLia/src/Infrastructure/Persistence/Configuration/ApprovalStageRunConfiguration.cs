/*
 * Maps ApprovalStageRun to its table and requires a stage name. Each run belongs to one process
 * and owns its approvers, so deleting a process removes its runs and then their approvers.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities.Approval;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class ApprovalStageRunConfiguration : IEntityTypeConfiguration<ApprovalStageRun>
{
    public void Configure(EntityTypeBuilder<ApprovalStageRun> builder)
    {
        builder.ToTable("ApprovalStageRuns");

        builder.HasKey(x => x.Id);
        builder.Property(x => x.StageName).IsRequired();
        builder.HasOne(x => x.ApprovalProcess)
               .WithMany(p => p.StageRuns)
               .HasForeignKey(x => x.ApprovalProcessId)
               .OnDelete(DeleteBehavior.Cascade);
        // The cascade goes one level further here, so approver rows are deleted along with their
        // stage run.
        builder.HasMany(x => x.Approvers)
               .WithOne(a => a.ApprovalStageRun)
               .HasForeignKey(a => a.ApprovalStageRunId)
               .OnDelete(DeleteBehavior.Cascade);
    }
}
