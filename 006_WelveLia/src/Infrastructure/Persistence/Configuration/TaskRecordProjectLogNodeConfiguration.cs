/*
 * Stores TaskRecorderProjectLogNode rows in the TaskRecorderProjectLogNodes table, each tied to
 * its log through SourceLogId and listed in the log's Nodes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.TaskRecorder.Entities;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class TaskRecordProjectLogNodeConfiguration : IEntityTypeConfiguration<TaskRecorderProjectLogNode>
{
    public void Configure(EntityTypeBuilder<TaskRecorderProjectLogNode> builder)
    {
        builder.ToTable("TaskRecorderProjectLogNodes");

        builder.HasOne<TaskRecorderProjectLog>()
            .WithMany(x => x.Nodes)
            .HasForeignKey(x => x.SourceLogId);

        // A node may reference one event through EventId; the event keeps no list of the nodes
        // pointing to it, and both hang off the same log.
        builder.HasOne(x => (TaskRecorderProjectLogEvent?)x.Event)
            .WithMany()
            .HasForeignKey(x => x.EventId);
    }
}
