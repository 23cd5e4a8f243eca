/*
 * Makes TaskRecorder self-referencing: a recorder may point at another through LinkedToMonitorId
 * and then appears in that one's LinkedMonitors.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.TaskRecorder.Entities;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class TaskRecorderConfiguration : IEntityTypeConfiguration<TaskRecorder>
{
    public void Configure(EntityTypeBuilder<TaskRecorder> entity)
    {                        
        entity.HasOne<TaskRecorder>(x => x.LinkedToMonitor)
            .WithMany(x => x.LinkedMonitors)
            .HasForeignKey(x => x.LinkedToMonitorId);
        
        // Every query on TaskRecorder, including loads through LinkedToMonitor and LinkedMonitors,
        // skips rows with IsDeleted set unless the query calls IgnoreQueryFilters.
        entity.HasQueryFilter(x => x.IsDeleted == false);
    }
}
