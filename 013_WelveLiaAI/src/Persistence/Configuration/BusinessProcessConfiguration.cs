/*
 * Configures business processes and their event types. A process owns collections of event types
 * and KPI targets, and both are deleted with it. Filtered indexes cover only the rows where the
 * optional IntentMapId or ObservabilityResumeAt is set. An event type is unique within its process
 * but can also be looked up across all processes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Persistence.Configuration;

public sealed class BusinessProcessConfiguration : IEntityTypeConfiguration<BusinessProcess>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<BusinessProcess> builder)
    {
        builder.ToTable("BusinessProcesses");
        builder.HasKey(process => process.Id);
        builder.Property(process => process.Name).IsRequired().HasMaxLength(256);
        builder.Property(process => process.Description).HasMaxLength(1024);
        builder.Property(process => process.MapVersionPolicy).IsRequired().HasMaxLength(32);
        // When an insert leaves Observability null, EF omits the column and the database fills in
        // "Reactive".
        builder.Property(process => process.Observability).IsRequired().HasMaxLength(32).HasDefaultValue("Reactive");
        builder.Property(process => process.PreviousObservability).HasMaxLength(32);
        builder.Property(process => process.ObservabilityReason).HasMaxLength(1024);
        builder.Property(process => process.ReferencePeriodName).HasMaxLength(256);
        builder.HasIndex(process => process.OwnerUserId);
        // The partial index skips processes without an intent map, which keeps it small.
        builder.HasIndex(process => process.IntentMapId).HasFilter("\"IntentMapId\" IS NOT NULL");
        builder.HasIndex(process => process.Observability);
        // Only processes that have a resume time are indexed.
        builder.HasIndex(process => process.ObservabilityResumeAt).HasFilter("\"ObservabilityResumeAt\" IS NOT NULL");
        // Event types and KPI targets are dependents of the process. Removing the process deletes
        // them in the database.
        builder.HasMany(process => process.EventTypes)
            .WithOne()
            .HasForeignKey(eventType => eventType.BusinessProcessId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(process => process.KpiTargets)
            .WithOne()
            .HasForeignKey(target => target.BusinessProcessId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

/// <summary>
/// Maps the event types that a business process listens to. Each one carries required attribute
/// filters stored as JSON text.
/// </summary>
public sealed class BusinessProcessEventTypeConfiguration : IEntityTypeConfiguration<BusinessProcessEventType>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<BusinessProcessEventType> builder)
    {
        builder.ToTable("BusinessProcessEventTypes");
        builder.HasKey(eventType => eventType.Id);
        builder.Property(eventType => eventType.EventType).IsRequired().HasMaxLength(256);
        // No column type is set, so unlike the jsonb columns this is stored with the default
        // string mapping.
        builder.Property(eventType => eventType.AttributeFiltersJson).IsRequired();
        // A process may list a given event type only once. The separate EventType index below
        // serves lookups across all processes.
        builder.HasIndex(eventType => new { eventType.BusinessProcessId, eventType.EventType }).IsUnique();
        builder.HasIndex(eventType => eventType.EventType);
    }
}
