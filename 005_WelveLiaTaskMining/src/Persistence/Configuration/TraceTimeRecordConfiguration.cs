/*
 * Maps trace time records to the TraceTimes table, keyed by Id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.TaskMining.Models;

namespace WelveLia.TaskMining.Persistence.Configuration;

public class TraceTimeRecordConfiguration : IEntityTypeConfiguration<TraceTimeRecord>
{
    public void Configure(EntityTypeBuilder<TraceTimeRecord> builder)
    {
        builder.ToTable("TraceTimes");

        builder.HasKey(trace => trace.Id);
        // Two non-unique composite indexes serve lookups, one by run and trace and one by run and
        // recorder.
        builder.HasIndex(trace => new { trace.RunId, trace.TraceId });
        builder.HasIndex(trace => new { trace.RunId, trace.RecorderId });
    }
}
