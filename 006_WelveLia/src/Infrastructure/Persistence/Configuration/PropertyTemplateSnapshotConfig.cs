/*
 * Places PropertyTemplateSnapshot in the PropertyTemplateSnapshots table of the ProcessModeling
 * schema and adds four named, non-unique indexes for lookups by version, by source branch, by
 * template and by version plus notation element.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Projections.Models;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class PropertyTemplateSnapshotConfig : IEntityTypeConfiguration<PropertyTemplateSnapshot>
{
    public void Configure(EntityTypeBuilder<PropertyTemplateSnapshot> builder)
    {
        builder.ToTable("PropertyTemplateSnapshots", "ProcessModeling");
        builder.HasKey(x => x.Id);

        builder.HasIndex(x => new { x.MapId, x.PublishedVersionNumber })
            .HasDatabaseName("IX_PropertyTemplateSnapshot_MapId_Version");

        builder.HasIndex(x => new { x.MapId, x.SourceBranchId })
            .HasDatabaseName("IX_PropertyTemplateSnapshot_MapId_Branch");

        builder.HasIndex(x => x.PropertyTemplateId)
            .HasDatabaseName("IX_PropertyTemplateSnapshot_PropertyTemplateId");

        builder.HasIndex(x => new { x.MapId, x.PublishedVersionNumber, x.NotationElementName })
            .HasDatabaseName("IX_PropertyTemplateSnapshot_MapId_Version_NotationElement");

        // An insert with a null name or one longer than 100 characters is rejected by the column
        // definition.
        builder.Property(x => x.NotationElementName)
            .HasMaxLength(100)
            .IsRequired();

        // The database fills the current time when the insert leaves this property at its CLR
        // default.
        builder.Property(x => x.SnapshotCreatedAt)
            .HasDefaultValueSql("CURRENT_TIMESTAMP");
    }
}
