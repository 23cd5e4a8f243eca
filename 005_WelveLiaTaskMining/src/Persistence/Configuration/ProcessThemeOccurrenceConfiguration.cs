/*
 * Maps process theme occurrences to their table with a composite index on run plus trace.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.TaskMining.Models;

namespace WelveLia.TaskMining.Persistence.Configuration;

public class ProcessThemeOccurrenceConfiguration : IEntityTypeConfiguration<ProcessThemeOccurrence>
{
    public void Configure(EntityTypeBuilder<ProcessThemeOccurrence> builder)
    {
        builder.ToTable("ProcessThemeOccurrences");

        builder.HasKey(occurrence => occurrence.Id);
        builder.HasIndex(occurrence => new { occurrence.RunId, occurrence.TraceId });

        // Each occurrence points to a ProcessThemeRecord through ProcessThemeId. Deleting that
        // theme deletes its occurrences by cascade, and neither side declares a navigation
        // property.
        builder.HasOne<ProcessThemeRecord>()
            .WithMany()
            .HasForeignKey(occurrence => occurrence.ProcessThemeId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
