/*
 * Maps episode process occurrences to their table with two indexes, one on run and one on run plus
 * trace, and ties each occurrence to a parent EpisodeProcessRecord.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.TaskMining.Models;

namespace WelveLia.TaskMining.Persistence.Configuration;

public class EpisodeProcessOccurrenceConfiguration : IEntityTypeConfiguration<EpisodeProcessOccurrence>
{
    public void Configure(EntityTypeBuilder<EpisodeProcessOccurrence> builder)
    {
        builder.ToTable("EpisodeProcessOccurrences");

        builder.HasKey(occurrence => occurrence.Id);
        builder.HasIndex(occurrence => occurrence.RunId);
        builder.HasIndex(occurrence => new { occurrence.RunId, occurrence.TraceId });

        // Deleting a parent episode process also deletes its occurrence rows through the cascade.
        // The relationship declares no navigation properties on either side.
        builder.HasOne<EpisodeProcessRecord>()
            .WithMany()
            .HasForeignKey(occurrence => occurrence.EpisodeProcessId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
