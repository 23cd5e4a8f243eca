/*
 * Runs and schedules Hangfire jobs that migrate the working-programs and recorder-departments
 * tables into ClickHouse and then force its views to refresh. Each schedule method reuses an
 * already scheduled job of the same name and pushes it back, so repeated requests within the delay
 * collapse into one run. For working programs, SignalR is called with true when the run is
 * scheduled and with false after the transfer finishes.
 */
using Hangfire;
using Hangfire.Storage;

using WelveLia.Services.TaskMining.Migrations;

namespace WelveLia.Services.TaskMining;

[Queue("task-mining")]
public class ClickhouseTransferService : IClickhouseTransferService
{
    private readonly IClickHouseDataMigrator _clickHouseDataMigrator;
    private readonly SignalRService _signalRService;

    public ClickhouseTransferService(IClickHouseDataMigrator clickHouseDataMigrator, SignalRService signalRService)
    {
        _clickHouseDataMigrator = clickHouseDataMigrator;
        _signalRService = signalRService;
    }

    [Queue("task-mining")]
    public async Task ClickhouseTransferWorkingPrograms()
    {
        await _clickHouseDataMigrator.MigrateWorkingProgramsTable();
        await _clickHouseDataMigrator.ForceUpdateViews();
        await _signalRService.CalculateWorkingProgram(false);
    }

    [Queue("task-mining")]
    public async Task ScheduleTransferWorkingPrograms(TimeSpan delay)
    {
        var jobName = nameof(ClickhouseTransferWorkingPrograms);
        // Scans every scheduled job and takes the first whose method name matches.
        var job = JobStorage.Current.GetMonitoringApi().ScheduledJobs(0, int.MaxValue)
            .FirstOrDefault(x => x.Value.Job.Method.Name == jobName);

        // With no match FirstOrDefault yields a default pair whose Key is null.
        if (job.Key != null)
        {
            // The delay counts from now, so each new call postpones the pending run again.
            BackgroundJob.Reschedule(job.Key, delay);
        }
        else
        {
            BackgroundJob.Schedule<IClickhouseTransferService>(queue: "task-mining", x =>
                x.ClickhouseTransferWorkingPrograms(), delay);
        }

        await _signalRService.CalculateWorkingProgram(true);
    }

    [Queue("task-mining")]
    public async Task ClickhouseTransferRecorderDepartments()
    {
        await _clickHouseDataMigrator.MigrateRecordersDepartmentsTable();
        await _clickHouseDataMigrator.ForceUpdateViews();
    }

    [Queue("task-mining")]
    public async Task ScheduleTransferRecorderDepartments(TimeSpan delay)
    {
        var jobName = nameof(ClickhouseTransferRecorderDepartments);
        var job = JobStorage.Current.GetMonitoringApi().ScheduledJobs(0, int.MaxValue)
            .FirstOrDefault(x => x.Value.Job.Method.Name == jobName);

        if (job.Key != null)
        {
            BackgroundJob.Reschedule(job.Key, delay);
        }
        else
        {
            // Unlike the working-programs path, this job is recorded against this concrete class,
            // not the interface.
            BackgroundJob.Schedule(queue: "task-mining", () => ClickhouseTransferRecorderDepartments(), delay);
        }
    }
}
