/*
 * Maps curated cluster names to the ClusterNameCurations table, keyed by Id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.TaskMining.Models;

namespace WelveLia.TaskMining.Persistence.Configuration;

public class ClusterNameCurationConfiguration : IEntityTypeConfiguration<ClusterNameCuration>
{
    public void Configure(EntityTypeBuilder<ClusterNameCuration> builder)
    {
        builder.ToTable("ClusterNameCurations");
        builder.HasKey(row => row.Id);
        // Each cluster local id can carry only one curation per epoch run. The separate EpochRunId
        // index covers lookups by run alone.
        builder.HasIndex(row => new { row.EpochRunId, row.ClusterLocalId }).IsUnique();
        builder.HasIndex(row => row.EpochRunId);
    }
}
