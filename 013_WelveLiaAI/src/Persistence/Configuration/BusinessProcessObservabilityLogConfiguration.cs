/*
 * Maps the log of observability mode changes for a business process: from and to mode, source, an
 * optional reason and the change time.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Persistence.Configuration;

public sealed class BusinessProcessObservabilityLogConfiguration : IEntityTypeConfiguration<BusinessProcessObservabilityLog>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<BusinessProcessObservabilityLog> builder)
    {
        builder.ToTable("BusinessProcessObservabilityLogs");
        builder.HasKey(log => log.Id);

        builder.Property(log => log.FromMode).IsRequired().HasMaxLength(32);
        builder.Property(log => log.ToMode).IsRequired().HasMaxLength(32);
        builder.Property(log => log.Source).IsRequired().HasMaxLength(32);
        builder.Property(log => log.Reason).HasMaxLength(1024);
        // IsDescending(false, true) keeps BusinessProcessId ascending and ChangedAt descending, so
        // one process's newest changes come first in an index scan.
        builder.HasIndex(log => new { log.BusinessProcessId, log.ChangedAt }).IsDescending(false, true);
    }
}
