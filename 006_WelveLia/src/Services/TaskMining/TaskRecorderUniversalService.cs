/*
 * Manages universal recorder logs inside task recorder projects. It loads gray records from a
 * project's recorders into logs, queues their markup, cancels that markup, links and unlinks
 * recorders, and serves sorted, paged lists of logs, processes, actions and recorders. Loading
 * always runs as a Hangfire job on the "task-mining" queue. Markup
 * (IMarkupService.MarkupUniversalLogs) is chained after it as a continuation that runs only if the
 * load succeeds. Status changes are pushed to clients through SignalRService, and all database
 * work goes through the one PSDatabaseContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Hangfire;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.Domain.TaskMining.Enums;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Infrastructure.Clickhouse.Repositories;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.ViewModels;
using WelveLia.ViewModels.TaskRecorder;

namespace WelveLia.Services.TaskMining
{
    public class TaskRecorderUniversalService : ITaskRecorderUniversalService
    {
        private readonly PSDatabaseContext db;
        private readonly ISecurityAuditService securityAuditService;
        private readonly SignalRService signalRService;
        private readonly IDateTimeProvider timeProvider;
        private readonly IGrayLogRepository grayLogRepository;
        private readonly IMarkupService markupService;
        private readonly IUsersService usersService;
        private readonly INotificationService notificationService;
        private readonly IMapper mapper;

        public TaskRecorderUniversalService(
            PSDatabaseContext db,
            ISecurityAuditService securityAuditService,
            SignalRService signalRService,
            IDateTimeProvider timeProvider,
            IGrayLogRepository grayLogRepository,
            IMarkupService markupService,
            IUsersService usersService,
            INotificationService notificationService,
            IMapper mapper)
        {
            this.db = db;
            this.securityAuditService = securityAuditService;
            this.signalRService = signalRService;
            this.timeProvider = timeProvider;
            this.grayLogRepository = grayLogRepository;
            this.markupService = markupService;
            this.usersService = usersService;
            this.notificationService = notificationService;
            this.mapper = mapper;
        }

        /// <summary>
        /// First sets every log of the project to Cancelled. Then either debounces a delayed load
        /// (manual) or enqueues the load-then-markup chain at once. The isManual flag passed on to
        /// AddUniversalLogsToProject is true only on the delayed path.
        /// </summary>
        public async Task QueueSearchProcesses(Guid projectId, Guid[] logIds, bool isManual = false, MarkupType markupType = MarkupType.Step)
        {
            await CancelUniversalLogMarkup(projectId, logIds);
            if (isManual)
            {
                ScheduleLoadUniversalLogsToProject(projectId);
            }
            else
            {
                var jobId = BackgroundJob.Enqueue<ITaskRecorderUniversalService>("task-mining", x => x.AddUniversalLogsToProject(projectId, false));
                // OnlyOnSucceededState means that a load that throws, for example on a missing
                // project, leaves the markup job unrun.
                BackgroundJob.ContinueJobWith<IMarkupService>(jobId, "task-mining", x => x.MarkupUniversalLogs(projectId, CancellationToken.None), JobContinuationOptions.OnlyOnSucceededState);
            }
        }

        public async Task QueueCancelMarkup(Guid projectId)
        {
            // The project is looked up before anything is queued, so a missing project throws to
            // the caller and no job or audit entry is created.
            var project = await db.TaskRecorderProjects.FirstOrDefaultAsync(x => x.Id == projectId) ?? throw new Exception("Project not found");
            BackgroundJob.Enqueue<ITaskRecorderUniversalService>("task-mining", x => x.CancelMarkup(projectId));
            await securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Read,
                ActionResult = AuditOperationResult.Success,
                Resource = nameof(TaskRecorderProject),
                ResourceId = project.Id.ToString(),
                Message = $"Canceling universal logs markup in project {project.Name}",
                Payload = new { ProjectName = project.Name },
            });
        }

        /// <summary>
        /// Resets a project's markup. Processes are bulk-deleted straight in the database, outside
        /// the change tracker. Each log then has its counters zeroed and returns to Pending.
        /// ChangeLogMarkupStatus sends a SignalR event only for logs whose status really changes,
        /// and those events go out before SaveChangesAsync persists the new values.
        /// </summary>
        public async Task CancelMarkup(Guid projectId)
        {
            await db.UniversalRecorderProcesses.Where(x => x.TaskRecorderProjectId == projectId).ExecuteDeleteAsync();
            var logs = await db.UniversalRecorderLogs.Where(x => x.ProjectId == projectId).ToListAsync();
            foreach (var log in logs)
            {
                log.MarkedActionsCount = 0;
                log.MarkedEventsCount = 0;
                log.ProcessesFoundCount = 0;
                await ChangeLogMarkupStatus(log, LogMarkupStatus.Pending);
            }

            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Reads every log of the project, including rows hidden by global query filters, then
        /// sorts and pages in memory. The returned count is the total before paging.
        /// </summary>
        public async Task<(IEnumerable<UniversalRecorderLog>, int)> GetUniversalLogs(Guid projectId, EvvivioTableFilter filter = null!)
        {
            var query = await db.UniversalRecorderLogs
                .IgnoreQueryFilters()
                .Include(x => x.Recorders)
                .Where(x => x.ProjectId == projectId)
                .AsSplitQuery()
                .ToListAsync();
            IEnumerable<UniversalRecorderLog> result;
            if (filter?.SortField != null)
            {
                // Each selector returns a single type, boxed to object, so the default comparer
                // can order them. An unknown SortField falls back to CreatedAt, the same as
                // "createdAt".
                Func<UniversalRecorderLog, object> selector = filter.SortField switch
                {
                    "recorders" => x => x.Recorders.Count,
                    "logDuration" => x => x.LogDuration.TotalSeconds,
                    "eventsCount" => x => x.EventsCount,
                    "processesFoundCount" => x => x.ProcessesFoundCount,
                    "status" => x => x.Status,
                    "createdAt" => x => x.CreatedAt,
                    _ => x => x.CreatedAt,
                };
                // Only the exact string "descend" gives descending order; any other SortOrder,
                // including null, sorts ascending.
                result = filter.SortOrder == "descend" ? query.OrderByDescending(x => selector(x)) : query.OrderBy(selector);
            }
            else
            {
                result = query.OrderByDescending(x => x.CreatedAt);
            }

            var count = result.Count();
            if (filter is { PageSize: not null, PageIndex: not null })
            {
                // PageIndex is 1-based: PageSize 20 and PageIndex 3 skip 40 rows and take rows 41
                // to 60. PageIndex 0 gives a negative skip, which Skip treats as zero.
                result = result.Skip((filter.PageSize.Value * (filter.PageIndex.Value - 1))).Take(filter.PageSize.Value).ToList();
            }
            else
            {
                result = result.ToList();
                // Without paging the whole sorted list is returned, and count is its length, the
                // same total as above.
                count = ((List<UniversalRecorderLog>)result).Count;
            }

            return (result, count);
        }

        /// <summary>
        /// Lists logs across all projects, optionally only those where one of the linked recorders
        /// has the given id. The results are untracked, so edits to them are not saved by a later
        /// SaveChangesAsync.
        /// </summary>
        public async Task<List<UniversalRecorderLog>> GetUniversalLogs(int? monitorId = null)
        {
            IQueryable<UniversalRecorderLog> q = db.UniversalRecorderLogs.Include(x => x.Recorders);
            if (monitorId != null)
            {
                q = q.Where(x => x.Recorders.Any(c => c.Id == monitorId));
            }

            return await q
                .AsSplitQuery()
                .AsNoTracking()
                .ToListAsync();
        }

        /// <summary>
        /// Finds the latest gray record that ended on the same calendar day as the request and
        /// shares the recorder of the request's first metadata entry. Returns null when none
        /// matches. First throws if the request has no metadata.
        /// </summary>
        public async Task<int?> GetExistUniversalRecordId(CreateUserTaskRecordRequest userTaskRecordRequest)
        {
            var recordMetadata = userTaskRecordRequest.RecordMetadata.First();
            var result = await db.UserTaskRecords
                .Include(x => x.RecordMetadata)
                .Where(x => x.IsGrayRecord)
                .Where(x => x.EndTime.Date == userTaskRecordRequest.EndTime.Date)
                .Where(x => x.RecordMetadata.Select(m => m.RecorderId).Contains(recordMetadata.RecorderId))
                .OrderByDescending(x => x.EndTime)
                .FirstOrDefaultAsync();
            return result?.Id;
        }

        /// <summary>
        /// Marks every log of the project Cancelled and sends one SignalR event per log, even for
        /// logs that were already Cancelled. The logIds argument does not narrow the set. A log
        /// without ProjectId is reported under Guid.Empty.
        /// </summary>
        public async Task CancelUniversalLogMarkup(Guid projectId, Guid[] logIds)
        {
            var project = await db.TaskRecorderProjects.FirstOrDefaultAsync(x => x.Id == projectId) ?? throw new Exception("Project not found");
            var logs = await db.UniversalRecorderLogs
                .Where(x => x.ProjectId == projectId)
                .ToListAsync();
            foreach (var log in logs)
            {
                log.Status = LogMarkupStatus.Cancelled;
                await signalRService.UniversalLogStatusUpdateEvent(log.ProjectId ?? Guid.Empty, new(log.Id, log.Status));
            }

            await db.SaveChangesAsync();
        }

        /// <summary>
        /// For each project, enqueues an immediate load with its markup continuation. Jobs are only
        /// queued here, so this returns before any loading starts.
        /// </summary>
        public async Task LoadUniversalLogsToProjectsAndMarkup(CancellationToken ct)
        {
            var projects = await db.TaskRecorderProjects.Select(x => x.Id).ToListAsync(ct);
            foreach (var projectId in projects)
            {
                var jobId = BackgroundJob.Enqueue<ITaskRecorderUniversalService>("task-mining", x => x.AddUniversalLogsToProject(projectId, false));
                BackgroundJob.ContinueJobWith<IMarkupService>(jobId, "task-mining", x => x.MarkupUniversalLogs(projectId, ct), JobContinuationOptions.OnlyOnSucceededState);
            }
        }

        /// <summary>
        /// Debounces manual loads. If a scheduled AddUniversalLogsToProject job for this project
        /// exists, it is pushed back to five minutes from now, and its existing markup continuation
        /// stays attached. So repeated triggers collapse into one run five minutes after the last
        /// one. Otherwise a new delayed job and its continuation are created.
        /// </summary>
        private void ScheduleLoadUniversalLogsToProject(Guid projectId)
        {
            var delay = TimeSpan.FromMinutes(5);
            var jobName = nameof(AddUniversalLogsToProject);
            // Scans every scheduled job in Hangfire storage on each call. The job arguments are
            // matched by Guid equality against projectId. When nothing matches, FirstOrDefault
            // yields a default pair whose Key is null.
            var job = JobStorage.Current.GetMonitoringApi().ScheduledJobs(0, int.MaxValue).FirstOrDefault(x => x.Value.Job.Method.Name == jobName && x.Value.Job.Args.Contains(projectId));
            if (job.Key != null)
            {
                BackgroundJob.Reschedule(job.Key, delay);
            }
            else
            {
                var jobId = BackgroundJob.Schedule<ITaskRecorderUniversalService>("task-mining", x => x.AddUniversalLogsToProject(projectId, true), delay);
                BackgroundJob.ContinueJobWith<IMarkupService>(jobId, "task-mining", x => x.MarkupUniversalLogs(projectId, CancellationToken.None), JobContinuationOptions.OnlyOnSucceededState);
            }
        }

        public async Task AddUniversalLogsToProject(Guid projectId, bool isManual = false)
        {
            var project = await this.db.TaskRecorderProjects
                .Include(x => x.UniversalRecorders).ThenInclude(x => x.LinkedMonitors)
                .FirstOrDefaultAsync(x => x.Id == projectId) ?? throw new Exception("Project not found");
            // Only recorders since linked to a monitor are processed: they leave the project, their
            // records being the monitor's. ToList takes a snapshot, so the Remove inside the loop
            // does not alter the sequence being enumerated.
            foreach (var recorder in project.UniversalRecorders.ToList().Where(x => x.LinkedToMonitorId.HasValue))
            {
                // The log ids are gathered before anything is deleted, so the next step can also
                // remove processes attached to these logs under another recorder id.
                var logsIds = await this.db.UniversalRecorderLogs
                    .Where(x => x.Recorders.Any(c => c.Id == recorder.Id))
                    .Where(x => x.ProjectId == project.Id)
                    .Select(x => x.Id)
                    .ToListAsync();
                // Processes go first, matched either by recorder and project or by belonging to
                // one of the collected logs, so no remaining process points at a log deleted just
                // after.
                await this.db.UniversalRecorderProcesses
                    .Where(x =>
                        (x.TaskRecorderId == recorder.Id && x.TaskRecorderProjectId == project.Id) ||
                        (x.UniversalLogId != null && logsIds.Contains(x.UniversalLogId.Value)))
                    .ExecuteDeleteAsync();
                await this.db.UniversalRecorderLogs
                    .Where(x => x.Recorders.Any(c => c.Id == recorder.Id))
                    .Where(x => x.ProjectId == project.Id)
                    .ExecuteDeleteAsync();
                // Removing the recorder from the loaded collection unlinks it from the project.
                // Saving inside the loop commits each recorder's removal separately.
                project.UniversalRecorders.Remove(recorder);
                await this.db.SaveChangesAsync();
            }

            // Each gray record of the project's recorders (and of the monitors linked to them) that
            // has no log in the project yet gets one, pending markup. It is added to the project's
            // collection, whose own link column the markup reads, and carries ProjectId, which the
            // other readers take.
            var recorders = project.UniversalRecorders.SelectMany(x => x.LinkedMonitors.Prepend(x)).ToList();
            // Cast to int? so that the Contains check matches the type of
            // RecordMetadata.RecorderId in the translated query.
            var recorderIds = recorders.Select(x => (int?)x.Id).ToList();
            // Source record ids already present as logs in this project; these records are
            // skipped, so running the load again adds no duplicates.
            var loadedIds = await this.db.UniversalRecorderLogs.Where(x => x.ProjectId == project.Id).Select(x => x.SourceRecordId).ToListAsync();
            var records = await this.db.UserTaskRecords
                .Include(x => x.RecordMetadata)
                .Where(x => x.IsGrayRecord && !loadedIds.Contains(x.Id) && x.RecordMetadata.Any(m => recorderIds.Contains(m.RecorderId)))
                .ToListAsync();
            // The event count of each record is fetched from the gray log repository one at a
            // time, awaited inside the loop. A log's Recorders are those project recorders or
            // linked monitors named in its record's metadata.
            foreach (var record in records)
            {
                project.UniversalRecorderLogs.Add(new UniversalRecorderLog
                {
                    Status = LogMarkupStatus.Pending,
                    CreatedAt = record.EndTime,
                    LogDuration = record.EndTime - record.StartTime,
                    SourceRecordId = record.Id,
                    EventsCount = await this.grayLogRepository.GetEventsCountInLog(record.Id),
                    ProjectId = project.Id,
                    Recorders = recorders.Where(r => record.RecordMetadata.Any(m => m.RecorderId == r.Id)).ToList(),
                });
            }

            // All new logs are written in one save; if no records qualify, nothing is added.
            await this.db.SaveChangesAsync();
        }

        /// <summary>
        /// True when every log of the project is still Pending. A project with no logs also yields
        /// true, since All over an empty set is true.
        /// </summary>
        public async Task<bool> GetChangeProjectMarkupTypeAvailability(Guid projectId)
        {
            var available = await this.db.UniversalRecorderLogs
                .Where(x => x.ProjectId == projectId)
                .AllAsync(x => x.Status == LogMarkupStatus.Pending);
            return available;
        }

        /// <summary>
        /// Links recorders to each project in turn and saves after each one. A missing project
        /// throws NotFoundException, but the projects already handled stay saved. Recorder ids that
        /// do not exist in TaskRecorders are silently skipped.
        /// </summary>
        public async Task AddProjectRecorders(Guid[] projectId, int[] recorderIds)
        {
            foreach (var id in projectId)
            {
                var project = await this.db.TaskRecorderProjects
                    .Include(x => x.UniversalRecorders)
                    .FirstOrDefaultAsync(x => x.Id == id) ?? throw new NotFoundException("Project not found");
                // The named recorders that the project does not have yet are linked to it; their
                // logs are loaded by the next AddUniversalLogsToProject.
                var existIds = project.UniversalRecorders.Select(x => x.Id).ToList();
                // Filtering out existIds stops a recorder from being linked twice to the same
                // project.
                project.UniversalRecorders.AddRange(await this.db.TaskRecorders
                    .Where(x => recorderIds.Contains(x.Id) && !existIds.Contains(x.Id))
                    .ToListAsync());
                await this.db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Unlinks the named recorders. It first deletes their processes and logs in this project,
        /// in the same order as in AddUniversalLogsToProject. Ids that are not linked to the
        /// project are ignored.
        /// </summary>
        public async Task RemoveProjectRecorders(Guid projectId, int[] recorderIds)
        {
            var project = await this.db.TaskRecorderProjects
                    .Include(x => x.UniversalRecorders)
                    .FirstOrDefaultAsync(x => x.Id == projectId) ?? throw new NotFoundException("Project not found");
            // ToList takes a snapshot, so the Remove inside the loop does not alter the sequence
            // being enumerated.
            foreach (var existRecorder in project.UniversalRecorders.ToList().Where(existRecorder => recorderIds.Contains(existRecorder.Id)))
            {
                // Delete existing universal logs
                var logsIds = await this.db.UniversalRecorderLogs
                    .Where(x => x.Recorders.Any(c => c.Id == existRecorder.Id))
                    .Where(x => x.ProjectId == project.Id)
                    .Select(x => x.Id)
                    .ToListAsync();
                await this.db.UniversalRecorderProcesses
                    .Where(x =>
                        (x.TaskRecorderId == existRecorder.Id && x.TaskRecorderProjectId == project.Id) ||
                        (x.UniversalLogId != null && logsIds.Contains(x.UniversalLogId.Value)))
                    .ExecuteDeleteAsync();
                await this.db.UniversalRecorderLogs
                    .Where(x => x.Recorders.Any(c => c.Id == existRecorder.Id))
                    .Where(x => x.ProjectId == project.Id)
                    .ExecuteDeleteAsync();
                project.UniversalRecorders.Remove(existRecorder);
                await this.db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// The actions come back in the order the database returns them, with no sorting applied.
        /// Paging is 1-based and done in memory, and the count is the total before paging.
        /// </summary>
        public async Task<(IEnumerable<UniversalRecorderLogAction>, int)> GetUnversalRecorderProcessActions(Guid processId, EvvivioTableFilter filter = null!)
        {
            var query = await db.UniversalRecorderLogActions
                .Include(x => x.UniversalRecorderProcess)
                .Where(x => x.UniversalRecorderProcessId == processId)
                .AsSplitQuery()
                .ToListAsync();
            var count = query.Count();
            if (filter is { PageSize: not null, PageIndex: not null })
            {
                query = query.Skip((filter.PageSize.Value * (filter.PageIndex.Value - 1))).Take(filter.PageSize.Value).ToList();
            }
            else
            {
                query = query.ToList();
                count = ((List<UniversalRecorderLogAction>)query).Count;
            }

            return (query, count);
        }

        public async Task<List<GrayUserEvent>> GetUnversalRecorderProcessActionEvents(Guid actionId)
        {
            // Looks up the action only to get its source log id and its time window. The gray log
            // repository then returns the events between StartEventTime and EndEventTime.
            var action = await db.UniversalRecorderLogActions.FirstOrDefaultAsync(x => x.Id == actionId) ?? throw new NotFoundException("Action not found");
            var result = await this.grayLogRepository.GetPartialOfLog(action.SourceLogId, action.StartEventTime, action.EndEventTime);
            return result;
        }

        public async Task<(IEnumerable<UniversalRecorderProcess>, int)> GetUniversalProjectProcess(Guid projectId, EvvivioTableFilter filter = null!)
        {
            // Process actions are included already ordered by StartEventTime. AsEnumerable defers
            // running the query until the sequence is first enumerated, and the sorting below then
            // happens in memory. The database-side ordering by log date is replaced by that later
            // sort.
            var query = db.UniversalRecorderProcesses
                .IgnoreQueryFilters()
                .Include(x => x.ProcessActions.OrderBy(a => a.StartEventTime))
                .Include(x => x.TaskRecorder)
                .Include(x => x.UniversalLog).Where(x => x.TaskRecorderProjectId == projectId)
                .OrderByDescending(x => x.UniversalLog.CreatedAt)
                .AsSplitQuery()
                .AsEnumerable();

            // Применяем сортировку, только если SortField не null
            IEnumerable<UniversalRecorderProcess> result;
            if (filter?.SortField != null)
            {
                // UniversalLog can be null, so a null date is sorted as the lowest value. An
                // unknown SortField sorts by the log's CreatedAt, like "logCreatedAt".
                Func<UniversalRecorderProcess, object> selector = filter.SortField switch
                {
                    "processActionsCount" => x => x.ProcessActions.Count,
                    "processEventsCount" => x => x.ProcessActions.Sum(action => action.EventsCount),
                    "durationInSeconds" => x => x.DurationInSeconds,
                    "logCreatedAt" => x => x.UniversalLog?.CreatedAt,
                    _ => x => x.UniversalLog?.CreatedAt,
                };
                result = filter.SortOrder == "descend" ? query.OrderByDescending(x => selector(x)) : query.OrderBy(selector);
            }
            else
            {
                result = query.OrderByDescending(x => x.UniversalLog?.CreatedAt);
            }

            // Count enumerates the sorted sequence, which runs the database query; the paging or
            // ToList below enumerates it, and so runs the query, again.
            var count = result.Count();

            // Пагинация
            if (filter is { PageSize: not null, PageIndex: not null })
            {
                result = result.Skip(filter.PageSize.Value * (filter.PageIndex.Value - 1))
                    .Take(filter.PageSize.Value).ToList();
            }
            else
            {
                result = result.ToList();
                count = ((List<UniversalRecorderProcess>)result).Count;
            }

            return (result, count);
        }

        public async Task<TaskRecorderListResult<TaskRecorderProcessSearchViewModel>> GetUniversalProjectMonitors(Guid projectId, TaskRecorderFilter filter = null!)
        {
            // Loads the project's linked recorders, each with its linked monitors, ignoring global
            // query filters. Sorting then happens in memory. An unknown SortField orders by Id.
            var query = db.TaskRecorderProjects
                .IgnoreQueryFilters()
                .Where(x => x.Id == projectId)
                .SelectMany(x => x.UniversalRecorders)
                .Include(x => x.LinkedMonitors)
                .AsSplitQuery()
                .AsEnumerable();

            // Применяем сортировку, только если SortField не null
            IEnumerable<TaskRecorder> result;
            if (filter?.SortField != null)
            {
                Func<TaskRecorder, object> selector = filter.SortField switch
                {
                    "name" => x => x.Name,
                    "creationTime" => x => x.CreationTime,
                    "recorderVersion" => x => x.Version,
                    "dialogTasks" => x => x.TaskRecordSeriesList.Count,
                    "linkedRecorders" => x => x.LinkedMonitors.Count,
                    _ => x => x.Id
                };
                result = filter.SortOrder == "descend" ? query.OrderByDescending(x => selector(x)) : query.OrderBy(selector);
            }
            else
            {
                result = query.OrderBy(x => x.Id);
            }

            var sortedRecorders = result.ToList();

            // With paging, only top-level recorders (LinkedToMonitorId null) are counted and
            // paged. Recorders linked to a monitor still appear under their monitor's
            // LinkedMonitors.
            var count = sortedRecorders.Count(x => x.LinkedToMonitorId == null);
            // Пагинация
            if (filter is { PageSize: not null, PageIndex: not null })
            {
                result = sortedRecorders.Where(x => x.LinkedToMonitorId == null)
                    .Skip(filter.PageSize.Value * (filter.PageIndex.Value - 1))
                    .Take(filter.PageSize.Value).ToList();
            }
            else
            {
                // Without paging, every recorder is returned, linked ones included, and count
                // covers them all.
                result = sortedRecorders;
                count = sortedRecorders.Count;
            }

            var resultIds = result.Select(x => x.Id).ToList();
            // The ids of the linked monitors are added so that the count query also fills in their
            // nested view models.
            resultIds.AddRange(result.SelectMany(x => x.LinkedMonitors.Select(c => c.Id)).ToList());

            var resultDto = mapper.Map<List<TaskRecorderProcessSearchViewModel>>(result);
            if (resultDto.Any())
            {
                // Runs one query that computes, for each recorder, the number of this project's
                // logs containing it and the number of processes it found in the project.
                var urc = await db.TaskRecorders
                    .Where(x => resultIds.Contains(x.Id))
                    .Select(x => new
                    {
                        x.Id,
                        UniversalRecordsCount = db.UniversalRecorderLogs.Count(c => c.ProjectId == projectId && c.Recorders.Contains(x)),
                        UniversalProcessesFoundCount = db.UniversalRecorderProcesses.Count(c => c.TaskRecorderProjectId == projectId && c.TaskRecorderId == x.Id)
                    }).ToListAsync();
                foreach (var recorder in resultDto)
                {
                    var urcItem = urc.FirstOrDefault(x => x.Id == recorder.Id);
                    // A recorder missing from the count results gets zero for both counts.
                    recorder.UniversalRecordsCount = urcItem?.UniversalRecordsCount ?? 0;
                    recorder.UniversalProcessesFoundCount = urcItem?.UniversalProcessesFoundCount ?? 0;
                }

                foreach (var recorder in resultDto.SelectMany(c => c.LinkedMonitors))
                {
                    var urcItem = urc.FirstOrDefault(x => x.Id == recorder.Id);
                    recorder.UniversalRecordsCount = urcItem?.UniversalRecordsCount ?? 0;
                    recorder.UniversalProcessesFoundCount = urcItem?.UniversalProcessesFoundCount ?? 0;
                }
            }

            // This is the number of recorders with data issues among those returned, so with
            // paging it covers only the current page.
            var monitorsCount = result.Count(x => x.HasDataIssues);

            var data = new TaskRecorderListResult<TaskRecorderProcessSearchViewModel>(resultDto, count, monitorsCount);
            return data;
        }

        /// <summary>
        /// Sets the status every time, but sends the SignalR event only when the value really
        /// changes. Nothing is saved here; the caller must call SaveChangesAsync.
        /// </summary>
        private async Task ChangeLogMarkupStatus(UniversalRecorderLog universalLog, LogMarkupStatus status)
        {
            var changed = universalLog.Status != status;
            universalLog.Status = status;
            if (changed)
            {
                await this.signalRService.UniversalLogStatusUpdateEvent(universalLog.ProjectId ?? Guid.Empty, new(universalLog.Id, status));
            }
        }
    }
}
