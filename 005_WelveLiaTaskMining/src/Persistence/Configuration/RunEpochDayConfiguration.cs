/*
 * Maps run epoch days to the AppliedDays table, keyed by Id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.TaskMining.Models;

namespace WelveLia.TaskMining.Persistence.Configuration;

public class RunEpochDayConfiguration : IEntityTypeConfiguration<RunEpochDay>
{
    public void Configure(EntityTypeBuilder<RunEpochDay> builder)
    {
        builder.ToTable("AppliedDays");
        builder.HasKey(epochDay => epochDay.Id);
        // The unique index stores each day at most once per epoch run, so saving the same day
        // again for that run fails.
        builder.HasIndex(epochDay => new { epochDay.EpochRunId, epochDay.Day })
            .IsUnique();
    }
}
