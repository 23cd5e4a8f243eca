/*
 * Declares the table, key, indexes, column caps and foreign key for rows that tie a source
 * activity name to a canonical activity within a business process.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Persistence.Configuration;

public class ActivityMappingConfiguration : IEntityTypeConfiguration<ActivityMapping>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<ActivityMapping> builder)
    {
        builder.ToTable("ActivityMappings");

        builder.HasKey(mapping => mapping.Id);
        // The unique triple allows the same activity name under different source kinds, but the
        // database rejects a repeat of the same process, kind and name.
        builder.HasIndex(mapping => new { mapping.BusinessProcessId, mapping.SourceKind, mapping.SourceActivityName })
            .IsUnique()
            .HasDatabaseName("ix_activitymappings_businessprocess_source");
        builder.HasIndex(mapping => mapping.CanonicalActivityId);

        builder.Property(mapping => mapping.SourceKind).HasMaxLength(32);
        builder.Property(mapping => mapping.SourceActivityName).HasMaxLength(512);

        // Restrict blocks deleting a canonical activity that any mapping still references.
        builder.HasOne<CanonicalActivity>()
            .WithMany()
            .HasForeignKey(mapping => mapping.CanonicalActivityId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
