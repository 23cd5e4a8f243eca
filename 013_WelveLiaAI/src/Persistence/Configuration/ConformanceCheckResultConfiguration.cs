/*
 * Maps conformance check results, each tied to a business process and to a pair of BPMN and log
 * snapshots, with status capped at 16 characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Persistence.Configuration;

public sealed class ConformanceCheckResultConfiguration : IEntityTypeConfiguration<ConformanceCheckResult>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<ConformanceCheckResult> builder)
    {
        builder.ToTable("ConformanceCheckResults");

        builder.HasKey(result => result.Id);
        // At most one result per BPMN and log snapshot pair, so inserting the same pair again
        // fails.
        builder.HasIndex(result => new { result.BpmnSnapshotId, result.LogSnapshotId }).IsUnique();
        builder.HasIndex(result => new { result.BusinessProcessId, result.Status });
        builder.Property(result => result.Status).HasMaxLength(16);
    }
}
