/*
 * Maps episode process records to the EpisodeProcesses table with a RunId index. The flow is
 * stored as a PostgreSQL text array, and examples and variant sequences as JSONB.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.TaskMining.Models;

namespace WelveLia.TaskMining.Persistence.Configuration;

public class EpisodeProcessRecordConfiguration : IEntityTypeConfiguration<EpisodeProcessRecord>
{
    public void Configure(EntityTypeBuilder<EpisodeProcessRecord> builder)
    {
        builder.ToTable("EpisodeProcesses");

        builder.HasKey(process => process.Id);
        builder.HasIndex(process => process.RunId);

        // The text[] type keeps the flow as one ordered array column instead of a child table.
        builder.Property(process => process.Flow)
            .HasColumnType("text[]");

        builder.Property(process => process.ExamplesJson)
            .HasColumnType("jsonb");

        builder.Property(process => process.VariantSequencesJson)
            .HasColumnType("jsonb");
    }
}
