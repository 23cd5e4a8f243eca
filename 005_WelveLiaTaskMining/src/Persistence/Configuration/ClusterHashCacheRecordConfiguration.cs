/*
 * Maps cluster hash cache rows to the ClusterHashCache table, storing Hash as a text column.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.TaskMining.Models;

namespace WelveLia.TaskMining.Persistence.Configuration;

public class ClusterHashCacheRecordConfiguration : IEntityTypeConfiguration<ClusterHashCacheRecord>
{
    public void Configure(EntityTypeBuilder<ClusterHashCacheRecord> builder)
    {
        builder.ToTable("ClusterHashCache");
        builder.HasKey(row => row.Id);
        builder.Property(row => row.Hash).HasColumnType("text");
        // The unique RunId and Hash index lets each run hold a given hash at most once, so saving
        // a duplicate pair fails in the database.
        builder.HasIndex(row => new { row.RunId, row.Hash }).IsUnique();
    }
}
