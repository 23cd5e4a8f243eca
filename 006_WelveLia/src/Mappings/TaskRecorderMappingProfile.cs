/*
 * Registers Mapster rules that turn task-recorder, task-mining and estimate entities into view
 * models and DTOs, and turn request models into entities. Most type pairs rely on matching
 * property names. The custom rules work out counts, averages, percentages and a status from child
 * collections while mapping. As an IRegister, its rules take effect only once Register has run
 * against the TypeAdapterConfig that later Adapt calls use.
 */
using System.Linq.Expressions;
using System.Security.Claims;
using Mapster;
using WelveLia.Domain.Common;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.DTOs.TaskMining;
using WelveLia.Application.DTOs.ProcessAnalysis;
using WelveLia.InputModels;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Models.EVVIVIOTaskRecorder;
using WelveLia.ViewModels.Estimate;
using WelveLia.ViewModels.TaskRecorder;

namespace WelveLia.Mappings;

public class TaskRecorderMappingProfile : IRegister
{
    public void Register(TypeAdapterConfig config)
    {
        config.NewConfig<UserTaskRecord, TaskRecordViewModel>()
            .AfterMapping((src, dest) =>
            {
                // A record whose UserEvents is null maps to an EventCount of 0 instead of
                // throwing.
                dest.EventCount = src.UserEvents?.Count ?? 0;
            });

        // EventsCount is the average event count per template, rounded to two places; templates
        // with 3 and 4 events give 3.5. An action with no templates makes Average throw.
        config.NewConfig<TaskRecorderProjectAction, TaskRecorderProjectActionViewModel>()
            .Map(dest => dest.EventsCount,
                src => Math.Round(src.Templates.Average(x => x.Events.Count), 2))
            .Map(dest => dest.NumberOfOptions,
                src => src.Templates.Count);

        config.NewConfig<TaskRecorderProject, TaskRecorderProjectDetails>()
            .Map(dest => dest.EventsCount, src => src.Logs.Sum(x => x.EventsCount))
            .Map(dest => dest.LogsCount, src => src.Logs.Count)
            .Map(dest => dest.DurationAvg,
                src => (int)src.Logs.Select(x => x.LogDuration).Mean().TotalSeconds)
            .Map(dest => dest.TasksInstancesCount,
                src => src.Logs.Select(x => x.Nodes.Count(c => c.NodeType == LogNodeType.Task)).Sum())
            .Map(dest => dest.TasksCount,
                src => src.Actions.Count)
            .Map(dest => dest.CreatedAt, src => src.CreatedOn)
            .Map(dest => dest.SourceProjectId, src => src.SourceProjectId)
            .Map(dest => dest.TaskRecordSeriesList, src => src.TaskRecordSeriesList)
            .Map(dest => dest.UniversalRecordersCount, src => src.UniversalRecorders.Count)
            .Map(dest => dest.FoundProcessesCount, src => src.UniversalRecorderProcesses.Count)
            .Map(dest => dest.UniversalRecordsCount, src => src.UniversalRecorderLogs.Count)
            .AfterMapping((src, dest) =>
            {
                // Math.Round uses banker's rounding here, so an average of 2.5 becomes 2 and 3.5
                // becomes 4. EventsCountAvg is left unset when there are no logs.
                if (src.Logs is { Count: > 0 })
                    dest.EventsCountAvg = (int)Math.Round(src.Logs.Average(x => x.EventsCount), 0);

                // AfterMapping runs after the Map rules, so dest.EventsCount already holds the
                // summed log events. Coverage is the share of events not matched by Record nodes:
                // 200 events and 30 Record nodes give 85.00. A zero total skips the division.
                if (dest.EventsCount != 0)
                    dest.LogCoverage = Math.Round(
                        (double)(dest.EventsCount - src.Logs.SelectMany(x => x.Nodes).Count(x => x.NodeType == LogNodeType.Record)) /
                        dest.EventsCount * 100, 2);

                // The checks run in order of precedence: an archived project stays "archived"
                // whatever its logs, a project with no logs is "created", and "completed" needs
                // coverage of at least 90.
                if (src.IsArchived)
                    dest.Status = "archived";
                else if (dest.LogsCount == 0)
                    dest.Status = "created";
                else if (dest.LogCoverage >= 90)
                    dest.Status = "completed";
                else
                    dest.Status = "inProgress";
            });

        config.NewConfig<CreateTaskRecordSeriesModel, TaskRecordSeries>()
            .Map(x => x.DeadLine, src => src.DeadLine != null ? DateTime.Parse(src.DeadLine).ToUniversalTime() : (DateTime?)null);

        config.NewConfig<TaskRecordSeries, TaskRecordSeriesViewModel>()
            .Map(dest => dest.RecorderIds, x => x.Recorders.Select(c => c.Id))
            .AfterMapping((src, dest) =>
            {
                // Both early exits leave SeriesRecordsCount and RecordersSeriesCount at whatever
                // plain mapping gave them.
                if (src.TaskRecords == null)
                    return;

                if (src.TaskRecords.All(t => t.RecordMetadata == null))
                    return;

                // Only the first recorder of the series is counted for SeriesRecordsCount.
                var recorder = src.Recorders.FirstOrDefault();

                if (recorder is not null)
                {
                    // The list holds the ids of linked monitors plus LinkedToMonitorId, or -1 when
                    // that is absent. When LinkedMonitors is null the list is null, and only the
                    // recorder's own id matches.
                    var linkedRecorderIds = recorder.LinkedMonitors?
                        .Select(l => l.Id)
                        .Append(recorder.LinkedToMonitorId ?? -1)
                        .ToList();

                    // A record counts once if any of its metadata entries came from the recorder
                    // or a linked one. A null RecorderId is compared as 0.
                    dest.SeriesRecordsCount = src.TaskRecords.Count(t =>
                        t.RecordMetadata != null && t.RecordMetadata
                            .Any(m => m.RecorderId == recorder.Id || (linkedRecorderIds != null && linkedRecorderIds.Contains(m.RecorderId.GetValueOrDefault()))));
                }
                // Each record is grouped by the recorder of its first metadata entry only, and
                // groups with a null id are dropped. First recorder ids 5, 5 and 7 give {5: 2, 7:
                // 1}.
                dest.RecordersSeriesCount = src.TaskRecords
                    .Where(t => t.RecordMetadata is { Count: > 0 })
                    .GroupBy(t => t.RecordMetadata.First().RecorderId)
                    .Where(g => g.Key.HasValue)
                    .Select(g => new { RecorderId = g.Key!.Value, Count = g.Count() })
                    .ToDictionary(g => g.RecorderId, g => g.Count);
            });

        // The entity is written with its full namespace because TaskRecorder is also a namespace
        // name under WelveLia.Domain.
        config.NewConfig<WelveLia.Domain.TaskRecorder.Entities.TaskRecorder, TaskRecorderViewModel>()
            .Map(dest => dest.TaskRecordSeriesList, src => src.TaskRecordSeriesList);

        config.NewConfig<WelveLia.Domain.TaskRecorder.Entities.TaskRecorder, TaskRecorderProcessSearchViewModel>();
        config.NewConfig<WelveLia.Domain.TaskRecorder.Entities.TaskRecorder, TaskRecorderShortViewModel>();

        config.NewConfig<TaskRecorderProjectLog, TaskRecorderProjectLogViewModel>()
            .Map(dest => dest.SourceRecordSeriesName, src => src.SourceRecord != null ? src.SourceRecord.RecordSeries.Title : "")
            .Map(dest => dest.EventsCount, src => src.LogEvents.Where(c => !c.IsHidden).Count())
            .Map(dest => dest.MarkedEvents, src => src.LogEvents.Where(c => !c.IsHidden).Count() - src.Nodes.Count(x => x.NodeType == LogNodeType.Record && !x.Event.IsHidden))
            .Map(dest => dest.MarkedPercentage, src => src.LogEvents.Where(c => !c.IsHidden).Count() != 0
                ? Math.Round((decimal)(src.LogEvents.Where(c => !c.IsHidden).Count() - src.Nodes.Count(x => x.NodeType == LogNodeType.Record && !x.Event.IsHidden)) * 100 / (decimal)src.LogEvents.Where(c => !c.IsHidden).Count(), 2)
                : (decimal)0);

        config.NewConfig<WorkingProgramDepartment, WorkingProgramDepartmentDto>();
        config.NewConfig<WorkingProgramGroup, WorkingProgramGroupDto>();
        config.NewConfig<WorkingProgram, WorkingProgramDto>();

        config.NewConfig<UniversalRecorderLog, UniversalLogViewModel>()
            .Map(dest => dest.TaskRecordProjectId, src => src.ProjectId);

        config.NewConfig<UniversalRecorderProcess, UniversalRecorderProcessViewModel>()
            .Map(x => x.ProcessActionsCount, src => src.ProcessActions.Count)
            .Map(x => x.ProcessEventsCount, src => src.ProcessActions.Sum(action => action.EventsCount))
            .Map(x => x.LogCreatedAt, src => src.UniversalLog.CreatedAt);

        config.NewConfig<UniversalRecorderLogAction, UniversalRecorderLogActionViewModel>()
            .Map(dest => dest.Duration, src => (src.EndEventTime - src.StartEventTime).TotalSeconds);

        config.NewConfig<AddFteProcessEstimateRequest, FteProcessEstimate>()
            .Map(dest => dest.Systems, src => src.Systems);

        config.NewConfig<FTEProcessSystemRequest, FTEProcessSystem>();

        config.NewConfig<FteProcessEstimate, FTEProcessEstimateViewModel>();
        config.NewConfig<ExtendedFteProcessEstimate, ExtendedFteEstimateViewModel>();

        config.NewConfig<FTEProcessSystem, FTEProcessSystemViewModel>();
        config.NewConfig<ActivityDimensional, ActivityDimensionalViewModel>()
            .Map(dest => dest.IsWorkingProgram, x => x.WorkingProgramId != null);

        config.NewConfig<SaveSearchProcessSettingsRequest, ProcessSearchSettings>();
        config.NewConfig<ProcessSearchSettings, ProcessSearchSettingsViewModel>();

        config.NewConfig<CreateUserTaskRecordRequest, UserTaskRecord>();
        config.NewConfig<UserTaskRecord, UserTaskRecordViewModel>();

        config.NewConfig<UserEventRequest, UserEvent>();
        config.NewConfig<UserEvent, UserEventViewModel>();

        config.NewConfig<CreateUserActivityRequest, ActivityDimensional>();

        config.NewConfig<MonitoringAlert, MonitoringAlertViewModel>();
        config.NewConfig<MonitoringAlertInfo, MonitoringAlertInfoViewModel>();

        config.NewConfig<CreateHypothesisDto<Guid>, TaskMiningHypothesis>()
            .Map(dest => dest.TaskRecorderProjectId, src => src.ProjectId);
    }
}
