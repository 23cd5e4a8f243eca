/*
 * Maps analysis snapshots to the AnalysisSnapshots table, with a required process name,
 * length-capped text columns and bottlenecks held in a jsonb column.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Models.CorporateMemoryLearning;

namespace WelveLia.AI.Persistence.Configuration;

public class AnalysisSnapshotConfiguration : IEntityTypeConfiguration<AnalysisSnapshot>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<AnalysisSnapshot> builder)
    {
        builder.ToTable("AnalysisSnapshots");

        builder.HasKey(snapshot => snapshot.Id);

        builder.Property(snapshot => snapshot.ProcessName).IsRequired().HasMaxLength(512);
        builder.Property(snapshot => snapshot.DataSourceType).HasMaxLength(256);
        builder.Property(snapshot => snapshot.ActivitySetHash).HasMaxLength(128);
        // jsonb is a PostgreSQL column type, so this column needs a PostgreSQL provider.
        builder.Property(snapshot => snapshot.Bottlenecks).HasColumnType("jsonb");

        // Separate single-column indexes serve lookups by process name and by analysis time.
        builder.HasIndex(snapshot => snapshot.ProcessName);
        builder.HasIndex(snapshot => snapshot.AnalyzedAt);
    }
}
