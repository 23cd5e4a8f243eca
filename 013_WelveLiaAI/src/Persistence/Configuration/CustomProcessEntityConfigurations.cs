using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Infrastructure.Constants;
using WelveLia.AI.Models.Narration;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Models.Operator;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Persistence.Configuration;

/// <summary>
/// The generated headlines table, keyed by its composite natural key.
/// </summary>
public sealed class NarrationHeadlineConfiguration : IEntityTypeConfiguration<NarrationHeadline>, IAiEntityConfiguration
{
    /// <inheritdoc />
    public void Configure(EntityTypeBuilder<NarrationHeadline> builder)
    {
        builder.ToTable("dfg_narration_headlines");
        // Only one headline is allowed per marker within a snapshot. Saving a second row with the
        // same SnapshotId and MarkerId fails on the primary key rather than adding a duplicate.
        builder.HasKey(headline => new { headline.SnapshotId, headline.MarkerId });

        builder.Property(headline => headline.MarkerId).IsRequired().HasMaxLength(200);
        builder.Property(headline => headline.MarkerKind).IsRequired().HasMaxLength(50);
        builder.Property(headline => headline.Headline).IsRequired().HasMaxLength(1000);
        builder.Property(headline => headline.TimestampMs).IsRequired();
        // The database supplies now() only when the insert omits GeneratedAt. EF omits it while
        // the property holds its CLR default, so an explicitly set time is stored as given.
        builder.Property(headline => headline.GeneratedAt).IsRequired().HasDefaultValueSql("now()");

        // Supports reading a snapshot's headlines in TimestampMs order. The key also leads with
        // SnapshotId, but it then orders by MarkerId.
        builder.HasIndex(headline => new { headline.SnapshotId, headline.TimestampMs });
    }
}

/// <summary>
/// The developer-editable object-type definition semantic layer.
/// </summary>
public class ObjectTypeDefinitionConfiguration : IEntityTypeConfiguration<ObjectTypeDefinition>, IAiEntityConfiguration
{
    /// <inheritdoc />
    public void Configure(EntityTypeBuilder<ObjectTypeDefinition> builder)
    {
        builder.ToTable("ObjectTypeDefinitions");
        builder.HasKey(definition => definition.Id);

        builder.Property(definition => definition.TypeName).IsRequired().HasMaxLength(128);
        // Stored as the enum member name, so renaming a member leaves existing rows unreadable,
        // and a member name longer than 32 characters will not fit.
        builder.Property(definition => definition.Category).HasConversion<string>().HasMaxLength(32);
        builder.Property(definition => definition.SourceSystem).IsRequired().HasMaxLength(AiDatabaseConstants.SourceSystemMaxLength);
        builder.Property(definition => definition.IdExtractionJson).IsRequired();
        builder.Property(definition => definition.AttributeSchemaJson).IsRequired();
        builder.Property(definition => definition.StateAttribute).HasMaxLength(128);
        builder.Property(definition => definition.AttributeFiltersJson).IsRequired();
        builder.Property(definition => definition.IntentMapIsDraft).HasDefaultValue(false);

        // A TypeName may repeat across the source systems of one process. A second definition with
        // the same process, source system and type name fails on save.
        builder.HasIndex(definition => new { definition.BusinessProcessId, definition.SourceSystem, definition.TypeName })
            .IsUnique();

        // At most one case-identifier definition per process (OCEL 2.0 needs exactly one). Partial
        // so the many non-identifier definitions sharing a process are unaffected.
        builder.HasIndex(definition => definition.BusinessProcessId)
            .IsUnique()
            .HasDatabaseName("IX_ObjectTypeDefinitions_BusinessProcessId_CaseIdentifier")
            .HasFilter("\"IsCaseIdentifier\"");

        // Definitions are process-scoped; a process that still has definitions cannot be
        // deleted until they are removed.
        builder.Property(definition => definition.BusinessProcessId).IsRequired();
        builder.HasOne(definition => definition.BusinessProcess)
            .WithMany()
            .HasForeignKey(definition => definition.BusinessProcessId)
            .OnDelete(DeleteBehavior.Restrict);

        // There is no FK constraint; the column is just a non-null owner reference.
        builder.Property(definition => definition.OwnerUserId).IsRequired();
    }
}

/// <summary>
/// Connection configuration for Operator extraction.
/// </summary>
public class OperatorConnectionConfiguration : IEntityTypeConfiguration<OperatorConnection>, IAiEntityConfiguration
{
    /// <inheritdoc />
    public void Configure(EntityTypeBuilder<OperatorConnection> builder)
    {
        builder.ToTable("OperatorConnections");
        builder.HasKey(connection => connection.Id);

        builder.Property(connection => connection.Name).IsRequired().HasMaxLength(512);
        builder.Property(connection => connection.BaseUrl).IsRequired().HasMaxLength(2048);
        builder.Property(connection => connection.EncryptedPat).IsRequired();

        // Not unique, so the schema allows several connections to be active at once.
        builder.HasIndex(connection => connection.IsActive);
    }
}
