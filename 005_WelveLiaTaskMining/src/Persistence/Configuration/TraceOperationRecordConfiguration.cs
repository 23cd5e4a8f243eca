/*
 * Maps per-trace operation rows to the TraceOperations table with a composite index on run plus
 * trace.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.TaskMining.Models;

namespace WelveLia.TaskMining.Persistence.Configuration;

public class TraceOperationRecordConfiguration : IEntityTypeConfiguration<TraceOperationRecord>
{
    public void Configure(EntityTypeBuilder<TraceOperationRecord> builder)
    {
        builder.ToTable("TraceOperations");

        builder.HasKey(traceOperation => traceOperation.Id);
        builder.HasIndex(traceOperation => new { traceOperation.RunId, traceOperation.TraceId });

        // Each row points at an OperationRecord through OperationId. Deleting that operation
        // removes the row through the cascade, and neither side declares a navigation property.
        builder.HasOne<OperationRecord>()
            .WithMany()
            .HasForeignKey(traceOperation => traceOperation.OperationId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
