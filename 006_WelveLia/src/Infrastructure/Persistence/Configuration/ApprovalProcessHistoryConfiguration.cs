/*
 * Maps ApprovalProcessHistory rows to their table, limits comments to 1000 characters and requires
 * a change time.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities.Approval;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class ApprovalProcessHistoryConfiguration : IEntityTypeConfiguration<ApprovalProcessHistory>
{
    public void Configure(EntityTypeBuilder<ApprovalProcessHistory> builder)
    {
        builder.ToTable("ApprovalProcessHistories");

        builder.HasKey(x => x.Id);

        builder.Property(x => x.Comment)
            .HasMaxLength(1000);

        builder.Property(x => x.ChangedOn)
            .IsRequired();

        // EF Core merges this with the same relationship configured from ApprovalProcess, so the
        // key and delete behavior should stay identical in both places.
        builder.HasOne(x => x.ApprovalProcess)
            .WithMany(p => p.Histories)
            .HasForeignKey(x => x.ApprovalProcessId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
