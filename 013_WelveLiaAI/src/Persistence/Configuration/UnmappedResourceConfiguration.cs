using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Infrastructure.Constants;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Persistence.Configuration;

/// <summary>
/// EF Core configuration for <see cref="UnmappedResource"/> — the persistent
/// resource-alias queue. The unique index is the upsert idempotency key;
/// sub-floor fuzzy suggestions persist in
/// <c>SuggestedEmployeeRowId</c>/<c>SuggestedMethod</c>.
/// </summary>
public sealed class UnmappedResourceConfiguration : IEntityTypeConfiguration<UnmappedResource>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<UnmappedResource> builder)
    {
        builder.ToTable("UnmappedResources");

        builder.HasKey(resource => resource.Id);

        builder.Property(resource => resource.SourceSystem)
            .IsRequired()
            .HasMaxLength(AiDatabaseConstants.SourceSystemMaxLength);

        builder.Property(resource => resource.SourceContextKey)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(resource => resource.RawResource)
            .IsRequired()
            .HasMaxLength(500);

        // 64 matches EmployeeRowId on EvvivioUserEmployeeLink, so any stored row id fits here.
        builder.Property(resource => resource.SuggestedEmployeeRowId)
            .HasMaxLength(64);

        // Stored as the enum member name; renaming a member makes existing rows unreadable.
        builder.Property(resource => resource.SuggestedMethod)
            .HasConversion<string>()
            .HasMaxLength(32);

        // This triple is the upsert key. Seeing the same raw name again from the same source and
        // context hits this index instead of adding a second queue row.
        builder.HasIndex(resource => new
            { resource.SourceSystem, resource.SourceContextKey, resource.RawResource })
            .IsUnique();

        // Supports filtering the queue by resolution state and time.
        builder.HasIndex(resource => resource.ResolvedAt);
    }
}
