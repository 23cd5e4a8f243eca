/*
 * Ties each TaskRecorderProjectLog to its project through TaskRecordProjectId, listed in the
 * project's Logs, and to an optional source UserTaskRecord and a set of recorders.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.TaskRecorder.Entities;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class TaskRecordProjectLogConfiguration : IEntityTypeConfiguration<TaskRecorderProjectLog>
{
    public void Configure(EntityTypeBuilder<TaskRecorderProjectLog> builder)
    {
        builder.HasOne<TaskRecorderProject>()
            .WithMany(x => x.Logs)
            .HasForeignKey(x => x.TaskRecordProjectId);

        // Deleting the source record keeps the log and clears SourceRecordId.
        builder.HasOne<UserTaskRecord>(x => x.SourceRecord)
            .WithMany()
            .HasForeignKey(x => x.SourceRecordId)
            .OnDelete(DeleteBehavior.SetNull);
        
        // TaskRecorder gets no back navigation; the links live in a join table.
        builder.HasMany<TaskRecorder>(x => x.Recorders)
            .WithMany();
    }
}
