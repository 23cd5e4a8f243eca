/*
 * Stores TaskRecorderProjectLogEvent rows in the TaskRecorderProjectLogEvents table, each tied to
 * its log through SourceLogId and listed in the log's LogEvents.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.TaskRecorder.Entities;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class TaskRecordProjectLogEventConfiguration : IEntityTypeConfiguration<TaskRecorderProjectLogEvent>
{
    public void Configure(EntityTypeBuilder<TaskRecorderProjectLogEvent> builder)
    {
        builder.ToTable("TaskRecorderProjectLogEvents");

        // The database supplies false when an insert leaves IsHidden out.
        builder.Property(x => x.IsHidden)
            .HasDefaultValue(false);

        builder.HasOne<TaskRecorderProjectLog>()
            .WithMany(x => x.LogEvents)
            .HasForeignKey(x => x.SourceLogId);
    }
}
