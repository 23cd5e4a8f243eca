/*
 * Gives this context read access to three BusinessKit tables (recorders, their metadata events and
 * user task records) without letting migrations create or alter them. Each configuration names the
 * BusinessKit schema, which overrides the context's default schema, keys the entity by Id and
 * ignores domain members that have no column. Because the tables are excluded from migrations,
 * they must already exist with columns that match every member still mapped.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.TaskRecorder.Entities;
using TaskRecorderType = WelveLia.Domain.TaskRecorder.Entities.TaskRecorder;

namespace WelveLia.TaskMining.Persistence.Configuration;

/// <summary>
/// Maps <see cref="WelveLia.Domain.TaskRecorder.Entities.TaskRecorder"/> to the shared
/// BusinessKit table as a read-only mapping that is excluded from migrations. Navigation and
/// computed members of the domain entity are ignored.
/// </summary>
public class TaskRecorderReadConfiguration : IEntityTypeConfiguration<TaskRecorderType>
{
    public void Configure(EntityTypeBuilder<TaskRecorderType> builder)
    {
        // ExcludeFromMigrations keeps this table out of generated migrations, so migrations never
        // create, alter or drop it.
        builder.ToTable("TaskRecorders", "BusinessKit", table => table.ExcludeFromMigrations());
        builder.HasKey(recorder => recorder.Id);
        // Any public property not ignored here is mapped by convention, so a member added to the
        // domain entity needs an Ignore call unless the table has a matching column.
        builder.Ignore(recorder => recorder.TaskRecorderProjects);
        builder.Ignore(recorder => recorder.LinkedMonitors);
        builder.Ignore(recorder => recorder.LinkedToMonitor);
        builder.Ignore(recorder => recorder.TaskRecordSeriesList);
        builder.Ignore(recorder => recorder.Status);
        builder.Ignore(recorder => recorder.DataCollectionRules);
        builder.Ignore(recorder => recorder.Schedules);
        builder.Ignore(recorder => recorder.Absences);
        builder.Ignore(recorder => recorder.IsVersionObsolete);
        builder.Ignore(recorder => recorder.IsActivated);
        builder.Ignore(recorder => recorder.IsLightRecorderLicensedAndEnabled);
        builder.Ignore(recorder => recorder.IsDarkRecorderLicensed);
        builder.Ignore(recorder => recorder.IsDarkRecorderEnabled);
        builder.Ignore(recorder => recorder.IsTickModeEnabled);
        builder.Ignore(recorder => recorder.Activated);
        builder.Ignore(recorder => recorder.LightRecorderLicensed);
        builder.Ignore(recorder => recorder.DarkRecorderLicensed);
        builder.Ignore(recorder => recorder.IsDarkRecorder);
        builder.Ignore(recorder => recorder.DataModel);
        builder.Ignore(recorder => recorder.DataModelId);
    }
}

public class MetadataDimensionalReadConfiguration : IEntityTypeConfiguration<MetadataDimensional>
{
    public void Configure(EntityTypeBuilder<MetadataDimensional> builder)
    {
        builder.ToTable("MatadataEvents", "BusinessKit", table => table.ExcludeFromMigrations());
        builder.HasKey(metadata => metadata.Id);
        // Recorder is a navigation, and ignoring it leaves this mapping with no relationship to
        // the recorder mapping above.
        builder.Ignore(metadata => metadata.Recorder);
        builder.Ignore(metadata => metadata.NetworkIpsList);
    }
}

public class UserTaskRecordReadConfiguration : IEntityTypeConfiguration<UserTaskRecord>
{
    public void Configure(EntityTypeBuilder<UserTaskRecord> builder)
    {
        builder.ToTable("UserTaskRecords", "BusinessKit", table => table.ExcludeFromMigrations());
        builder.HasKey(log => log.Id);
        // Ignoring these three members keeps EF from building relationships out of them.
        builder.Ignore(log => log.RecordSeries);
        builder.Ignore(log => log.RecordMetadata);
        builder.Ignore(log => log.UserEvents);
    }
}
