/*
 * Maps KPI targets of a business process to their table, with required kind and name and length
 * caps on the activity and object-type columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Persistence.Configuration;

public sealed class BusinessProcessKpiTargetConfiguration : IEntityTypeConfiguration<BusinessProcessKpiTarget>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<BusinessProcessKpiTarget> builder)
    {
        builder.ToTable("BusinessProcessKpiTargets");
        builder.HasKey(target => target.Id);

        builder.Property(target => target.Kind).IsRequired().HasMaxLength(32);
        builder.Property(target => target.Name).IsRequired().HasMaxLength(256);
        // Activity and ToActivity are optional and use the same 512 limit that other mappings use
        // for activity names.
        builder.Property(target => target.Activity).HasMaxLength(512);
        builder.Property(target => target.ToActivity).HasMaxLength(512);
        builder.Property(target => target.ObjectType).HasMaxLength(256);
        // Not unique, so a process may hold any number of targets.
        builder.HasIndex(target => target.BusinessProcessId);
    }
}
