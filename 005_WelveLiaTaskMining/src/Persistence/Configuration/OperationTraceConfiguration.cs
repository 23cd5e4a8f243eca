/*
 * Maps links between operations and traces to the OperationTraces table, indexed by OperationId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.TaskMining.Models;

namespace WelveLia.TaskMining.Persistence.Configuration;

public class OperationTraceConfiguration : IEntityTypeConfiguration<OperationTrace>
{
    public void Configure(EntityTypeBuilder<OperationTrace> builder)
    {
        builder.ToTable("OperationTraces");

        builder.HasKey(link => link.Id);

        builder.HasIndex(link => link.OperationId);

        // Removing an operation cascades to its link rows, so no link outlives the operation it
        // points to.
        builder.HasOne<OperationRecord>()
            .WithMany()
            .HasForeignKey(link => link.OperationId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
