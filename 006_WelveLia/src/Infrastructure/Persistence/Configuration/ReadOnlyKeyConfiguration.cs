using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.Domain.TaskRecorder.Entities.Calendar;

namespace WelveLia.Infrastructure.Persistence.Configuration;

/// <summary>
/// These entities fix Id (and CreatedAt) at construction, with no setter; EF maps them through their backing fields.
/// </summary>
public class MonitoringAlertConfiguration : IEntityTypeConfiguration<MonitoringAlert>
{
    public void Configure(EntityTypeBuilder<MonitoringAlert> builder) => builder.HasKey(x => x.Id);
}

public class TaskRecorderAbsenceConfiguration : IEntityTypeConfiguration<TaskRecorderAbsence>
{
    public void Configure(EntityTypeBuilder<TaskRecorderAbsence> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.CreatedAt);
    }
}

public class TaskRecorderScheduleConfiguration : IEntityTypeConfiguration<TaskRecorderSchedule>
{
    public void Configure(EntityTypeBuilder<TaskRecorderSchedule> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.CreatedAt);
    }
}
