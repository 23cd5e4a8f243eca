using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Events;

namespace WelveLia.Infrastructure.Persistence.Configuration;

/// <summary>
/// The event store's tables live in the EventStore schema, where the raw SQL of the stores reads them.
/// </summary>
public class EventEntityConfiguration : IEntityTypeConfiguration<EventEntity>
{
    public void Configure(EntityTypeBuilder<EventEntity> builder)
    {
        builder.ToTable("Events", SchemaNames.EventStore);
        builder.HasKey(e => e.EventSequenceId);
        builder.Property(e => e.EventData).HasColumnType("jsonb");
    }
}

public class SnapshotEntityConfiguration : IEntityTypeConfiguration<SnapshotEntity>
{
    public void Configure(EntityTypeBuilder<SnapshotEntity> builder)
    {
        builder.ToTable("Snapshots", SchemaNames.EventStore);
        builder.HasKey(e => e.SnapshotSequenceId);
        builder.Property(e => e.Data).HasColumnType("jsonb");
    }
}

public class BranchInfoEntityConfiguration : IEntityTypeConfiguration<BranchInfoEntity>
{
    public void Configure(EntityTypeBuilder<BranchInfoEntity> builder) => builder.ToTable("Branches", SchemaNames.EventStore);
}

public class PublishedVersionEntityConfiguration : IEntityTypeConfiguration<PublishedVersionEntity>
{
    public void Configure(EntityTypeBuilder<PublishedVersionEntity> builder) => builder.ToTable("PublishedVersions", SchemaNames.EventStore);
}

public class ProjectionMessageConfiguration : IEntityTypeConfiguration<ProjectionMessage>
{
    public void Configure(EntityTypeBuilder<ProjectionMessage> builder)
    {
        builder.ToTable("ProjectionOutbox", SchemaNames.EventStore);
        builder.Property(e => e.ConcurrencyVersion).IsConcurrencyToken();
    }
}
