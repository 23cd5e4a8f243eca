using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Persistence.Configuration;

/// <summary>
/// EF Core configuration for <see cref="IngestionEvent"/>: identity bigint PK, indexed FK to its
/// job, and cascade delete with the job. IngestionEvent is an ordered child collection per Job.
/// </summary>
public class IngestionEventConfiguration : IEntityTypeConfiguration<IngestionEvent>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<IngestionEvent> builder)
    {
        builder.ToTable("IngestionEvents");
        builder.HasKey(evt => evt.Id);

        // With identity always, PostgreSQL rejects explicit Id values on a plain insert, so ids
        // must come from the database.
        builder.Property(evt => evt.Id).UseIdentityAlwaysColumn();

        builder.HasIndex(evt => evt.JobId);
        // BatchSeq is not unique per job, so duplicate sequence numbers are not blocked here.
        builder.HasIndex(evt => new { evt.JobId, evt.BatchSeq });

        // Deleting a job deletes its events in the database.
        builder.HasOne(evt => evt.Job)
            .WithMany(job => job.Events)
            .HasForeignKey(evt => evt.JobId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
