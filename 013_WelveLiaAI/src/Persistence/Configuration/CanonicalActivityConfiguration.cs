/*
 * Maps canonical activities to their table, keyed by Id, with each canonical name unique within
 * its business process.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Persistence.Configuration;

public class CanonicalActivityConfiguration : IEntityTypeConfiguration<CanonicalActivity>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<CanonicalActivity> builder)
    {
        builder.ToTable("CanonicalActivities");

        builder.HasKey(activity => activity.Id);
        // A second activity with the same name in the same process fails this index, while the
        // same name in another process is allowed.
        builder.HasIndex(activity => new { activity.BusinessProcessId, activity.CanonicalName })
            .IsUnique()
            .HasDatabaseName("ix_canonicalactivities_businessprocess_name");

        builder.Property(activity => activity.CanonicalName).HasMaxLength(512);
    }
}
