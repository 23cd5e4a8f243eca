/*
 * Maps each approver's run within an approval stage run to its own table, removed together with
 * its stage run, with deputies kept as a PostgreSQL uuid array.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities.Approval;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class ApprovalApproverRunConfiguration : IEntityTypeConfiguration<ApprovalApproverRun>
{
    public void Configure(EntityTypeBuilder<ApprovalApproverRun> builder)
    {

        builder.ToTable("ApprovalApproverRuns");

        builder.HasKey(x => x.Id);
        builder.Property(x => x.ApproverId).IsRequired();

        builder.HasOne(x => x.ApprovalStageRun)
            .WithMany(s => s.Approvers)
            .HasForeignKey(x => x.ApprovalStageRunId)
            .OnDelete(DeleteBehavior.Cascade);

        // The whole Deputies collection lives in this one column, so no join table exists for
        // deputies.
        builder.Property(x => x.Deputies).HasColumnType("uuid[]");
    }
}
