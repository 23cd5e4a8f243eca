/*
 * Maps ApprovalProcess to the ApprovalProcesses table and sets up its relationships. A process has
 * a required one-to-one link with Map and an optional link to an approval template. It also has
 * collections of histories and stage runs, which are removed along with the process.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities.Approval;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Entities.ApprovalTemplates;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class ApprovalProcessConfiguration : IEntityTypeConfiguration<ApprovalProcess>
{
    public void Configure(EntityTypeBuilder<ApprovalProcess> builder)
    {
        builder.ToTable("ApprovalProcesses");

        builder.HasKey(x => x.Id);
        builder.Property(x => x.CurrentState)
            .IsRequired();

        // The foreign key sits on ApprovalProcess, so each Map has at most one process, and
        // deleting the Map deletes that process.
        builder.HasOne<Map>(x => x.Map)
            .WithOne(m => m.ApprovalProcess)
            .HasForeignKey<ApprovalProcess>(x => x.MapId)
            .IsRequired()
            .OnDelete(DeleteBehavior.Cascade);

        // No foreign key is named, so EF Core infers one by convention. SetNull clears it when the
        // template is deleted, so the process itself survives.
        builder.HasOne(x => x.ApprovalTemplate)
            .WithMany(h => h.ApprovalProcesses)
            .OnDelete(DeleteBehavior.SetNull);

        builder.HasMany(x => x.Histories)
            .WithOne(h => h.ApprovalProcess)
            .HasForeignKey(h => h.ApprovalProcessId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany(x => x.StageRuns)
            .WithOne(sr => sr.ApprovalProcess)
            .HasForeignKey(sr => sr.ApprovalProcessId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
