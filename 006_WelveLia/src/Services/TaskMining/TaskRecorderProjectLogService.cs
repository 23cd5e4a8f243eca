/*
 * Queues AI classification of task recorder project logs as background jobs, reads logs with their
 * nodes and events, splits a log in two at a point in time, and deletes a log together with its
 * finished video-processing jobs. Both queue methods first save a BackgroundJob row and then run a
 * local function. That function reloads the job by id, passes each log whose data model provider
 * is supported to the classification service, sets the job to Finished or Failed, and sends a
 * matching notification. Every operation goes through the one injected database context, whichever
 * alias names it.
 */
using Mapster;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.AI.Analysis;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Domain.TaskRecorder.Interfaces;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.ViewModels.TaskRecorder;
using System.Linq;
using System.Text.Json;
using ICSharpCode.SharpZipLib.Zip;
using WelveLia.Domain.TaskRecorder;
using WelveLia.Domain.Common.Entities;
using WelveLia.Domain.Common.Enums;
using WelveLia.Shared.Constants;

namespace WelveLia.Services.TaskMining;

public partial class TaskRecorderProjectLogService: ITaskRecorderProjectLogService
{
    private readonly PSDatabaseContext _db;
    private readonly ILogger<TaskRecorderProjectLogService> _logger;
    private readonly ISecurityAuditService _securityAuditService;
    private readonly SignalRService _signalRService;
    readonly INotificationService _notificationService;
    private readonly IUsersService _usersService;
    private readonly IAiClassificationService _aiClassificationService;
    private readonly IDataSetQueryFacade _dataSetQueryFacade;
    private readonly IAccessEvaluationService _accessEvaluationService;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly IProjectSearchSettingsService _projectSearchSettingsService;
    private readonly IServiceProvider _serviceProvider;
    // the names the other pieces of this class give the same dependencies (the project service is
    // resolved on use: it takes this service in its own constructor)
    private PSDatabaseContext _dbContext => _db;
    private PSDatabaseContext _context => _db;
    private PSDatabaseContext repositoryContext => _db;
    private ISecurityAuditService securityAuditService => _securityAuditService;
    private IAccessEvaluationService _acessEvaluationService => _accessEvaluationService;
    private SignalRService _markupHub => _signalRService;
    private INotificationService notificationService => _notificationService;
    private IUsersService _userContext => _usersService;
    private IUsersService recipientService => _usersService;
    /// <summary>
    /// GetRequiredService throws when no registration exists, so a missing project service shows up
    /// at the first read of this property, not at construction.
    /// </summary>
    private ITaskRecorderProjectService taskRecorderProjectService => _serviceProvider.GetRequiredService<ITaskRecorderProjectService>();

    public TaskRecorderProjectLogService(PSDatabaseContext db, ILogger<TaskRecorderProjectLogService> logger,
        ISecurityAuditService securityAuditService, SignalRService signalRService, INotificationService notificationService,
        IUsersService usersService, IAiClassificationService aiClassificationService, IDataSetQueryFacade dataSetQueryFacade,
        IAccessEvaluationService accessEvaluationService, IStringLocalizer<SharedResource> localizer,
        IProjectSearchSettingsService projectSearchSettingsService, IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        _db = db;
        _logger = logger;
        _securityAuditService = securityAuditService;
        _signalRService = signalRService;
        _notificationService = notificationService;
        _usersService = usersService;
        _aiClassificationService = aiClassificationService;
        _dataSetQueryFacade = dataSetQueryFacade;
        _accessEvaluationService = accessEvaluationService;
        _localizer = localizer;
        _projectSearchSettingsService = projectSearchSettingsService;
    }

    #region [ -- Mark tasks -- ]

    /// <summary>
    /// Marks every log of a project. An unknown or empty project still gets a job, which ends
    /// Finished with a success notification because the loop has nothing to do.
    /// </summary>
    public async Task QueueMarkTasks(Guid projectId)
    {
        try
        {
            // Only ids are read here; each log is loaded again, with its recorders, inside the
            // loop.
            var logIds = await _db.TaskRecorderProjectLogs
                .Where(x => x.TaskRecordProjectId == projectId)
                .Select(x => x.Id)
                .ToListAsync();

            var backgroundJob = new BackgroundJob
            {
                WaitUntilFinished = false,
                Type = BackgroundJobTypes.Queued,
                Action = BackgroundJobActions.ExecuteMarkingLogProject,
                CustomSubType = "project",
            };

            // The job must be saved before the local function runs, because that function finds
            // the job with a database query, and a row that was added but not saved would not be
            // found.
            await _db.BackgroundJobs.AddAsync(backgroundJob);
            await _db.SaveChangesAsync();

            // Awaited: the queueing reads through this request's context, which ends with the request.
            // Errors inside the job are handled by the local function's own catch and never reach
            // the catch below.
            await QueueBackgroundJob(logIds, backgroundJob.Id);
        }
        catch (Exception e)
        {
            // Reached only by failures in the log query or the job insert. It sends an error
            // notification, and the bare throw then rethrows the original exception with its stack
            // trace.
            await _notificationService.AddNotificationAsync(new CreateNotificationViewModel()
            {
                Title = $"{LanguageConsts.ErrorExecuteMarkingTaskTitle}",
                Description = $"{LanguageConsts.ErrorExecuteMarkingTaskDescription}",
                NotificationLevel = NotificationLevel.Error,
                UserId = "notification_cron_task"
            });

            throw;
        }

        return;

        // jobFinished starts true and is set false only in the catch, so the finally block sends
        // the success notice only when the loop and the final save both completed.
        async Task QueueBackgroundJob(List<Guid> taskLogIds, Guid jobId)
        {
            BackgroundJob? job = null;
            var jobFinished = true;
            try
            {
                // The lookup is by key, so at most one row can match. Null means the job row is
                // missing, and the thrown exception sends the flow to the catch with job still
                // null.
                job = await _db.BackgroundJobs.Where(x => x.Id == jobId).SingleOrDefaultAsync();
                if (job == null)
                    throw new Exception("Job not found");

                // The supported provider set is computed once per job and reused for every log.
                var supportedTypes = AiServiceExtension.AnalyzeSupportedDataModelProviders();

                foreach (var logId in taskLogIds)
                {
                    // The log is loaded with its recorders and their data models, so both the
                    // support check and QueueClassification receive it with them.
                    var log = await _db.TaskRecorderProjectLogs
                        .Include(x => x.Recorders)
                        .ThenInclude(y => y.DataModel)
                        .FirstOrDefaultAsync(x => x.Id == logId);
                    // A log deleted after its id was collected is skipped without failing the job.
                    if(log == null)
                        continue;

                    // Unsupported logs are skipped silently, so a job can end Finished without
                    // queuing any log.
                    if (!log.IsDataModelProviderSupported(supportedTypes))
                        continue;

                    // Logs are handed over one at a time. An exception here stops the loop and
                    // marks the job Failed, but logs earlier in the list have already been passed
                    // to the service.
                    await _aiClassificationService.QueueClassification(log, job.Id);
                }

                // Finished is set only after every id has been processed. The status change is
                // tracked on the job entity and written by the save below.
                job.Status = BackgroundJobStatus.Finished;
                await _db.SaveChangesAsync();
            }
            catch (Exception e)
            {
                jobFinished = false;
                // Job is null when the lookup itself failed, so there is no row to mark Failed.
                if (job != null)
                {
                    job.Status = BackgroundJobStatus.Failed;
                    await _db.SaveChangesAsync();
                }

                var model = new CreateNotificationViewModel()
                {
                    Title = $"{LanguageConsts.ErrorExecuteMarkingTaskTitle}",
                    Description = $"{LanguageConsts.ErrorExecuteMarkingTaskDescription}",
                    NotificationLevel = NotificationLevel.Error,
                    UserId = "notification_cron_task"
                };

                await _notificationService.AddNotificationAsync(model);
            }
            finally
            {
                // A failure while sending the success notice is only logged, so a job that
                // finished is never reported as failed.
                if (jobFinished)
                {
                    try
                    {
                        var createNotification = new CreateNotificationViewModel()
                        {
                            Title = $"{LanguageConsts.SuccessExecuteMarkingTaskTitle}",
                            Description = $"{LanguageConsts.SuccessExecuteMarkingTaskDescription}",
                            NotificationLevel = NotificationLevel.Info,
                            UserId = "notification_cron_task"
                        };
                        await _notificationService.AddNotificationAsync(createNotification);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "An error occurred while sending background job finish notification. {exception}", e.ToString());
                    }
                }
            }
        }
    }

    /// <summary>
    /// Same flow as QueueMarkTasks for a single log, with the sub-type "log". A missing log throws;
    /// the method's own catch sends the error notification and rethrows.
    /// </summary>
    public async Task QueueMarkTasksInLog(Guid logId)
    {
        try
        {
            var log = await _db.TaskRecorderProjectLogs.FirstOrDefaultAsync(x => x.Id == logId);
            if (log != null)
            {
                var backgroundJob = new BackgroundJob
                {
                    WaitUntilFinished = false,
                    Type = BackgroundJobTypes.Queued,
                    Action = BackgroundJobActions.ExecuteMarkingLogProject,
                    CustomSubType = "log",
                };

                await _db.BackgroundJobs.AddAsync(backgroundJob);

                // Clears the marked flag and its time, so the log no longer reads as marked once
                // the job is queued.
                log.ActionsMarked = false;
                log.ActionsMarkedDateTime = null;

                // One save writes both the new job row and the reset flags.
                await _db.SaveChangesAsync();

                // The collection expression builds a one-element List<Guid> from the log id.
                await QueueBackgroundJob([log.Id], backgroundJob.Id);
            }
            else
                throw new Exception("Log not found");
        }
        catch (Exception e)
        {
            await _notificationService.AddNotificationAsync(new CreateNotificationViewModel()
            {
                Title = $"{LanguageConsts.ErrorExecuteMarkingTaskTitle}",
                Description = $"{LanguageConsts.ErrorExecuteMarkingTaskDescription}",
                NotificationLevel = NotificationLevel.Error,
                UserId = "notification_cron_task"
            });

            throw;
        }

        return;

        async Task QueueBackgroundJob(List<Guid> taskLogIds, Guid jobId)
        {
            BackgroundJob? job = null;
            var jobFinished = true;
            try
            {
                job = await _db.BackgroundJobs.Where(x => x.Id == jobId).SingleOrDefaultAsync();
                if (job == null)
                    throw new Exception("Job not found");

                var supportedTypes = AiServiceExtension.AnalyzeSupportedDataModelProviders();

                foreach (var taskLogId in taskLogIds)
                {
                    // The log loaded above is already tracked by this context, so this query
                    // returns that same instance, now with its recorders and data models filled
                    // in.
                    var log = await _db.TaskRecorderProjectLogs
                        .Include(x => x.Recorders)
                        .ThenInclude(y => y.DataModel).FirstOrDefaultAsync(x => x.Id == taskLogId);

                    if (log == null)
                        continue;

                    if (!log.IsDataModelProviderSupported(supportedTypes))
                        continue;

                    await _aiClassificationService.QueueClassification(log, job.Id);
                }

                job.Status = BackgroundJobStatus.Finished;
                await _db.SaveChangesAsync();
            }
            catch (Exception e)
            {
                jobFinished = false;
                if (job != null)
                {
                    job.Status = BackgroundJobStatus.Failed;
                    await _db.SaveChangesAsync();
                }

                var model = new CreateNotificationViewModel()
                {
                    Title = $"{LanguageConsts.ErrorExecuteMarkingTaskTitle}",
                    Description = $"{LanguageConsts.ErrorExecuteMarkingTaskDescription}",
                    NotificationLevel = NotificationLevel.Error,
                    UserId = "notification_cron_task"
                };

                await _notificationService.AddNotificationAsync(model);
            }
            finally
            {
                if (jobFinished)
                {
                    try
                    {
                        var createNotification = new CreateNotificationViewModel()
                        {
                            Title = $"{LanguageConsts.SuccessExecuteMarkingTaskTitle}",
                            Description = $"{LanguageConsts.SuccessExecuteMarkingTaskDescription}",
                            NotificationLevel = NotificationLevel.Info,
                            UserId = "notification_cron_task"
                        };
                        await _notificationService.AddNotificationAsync(createNotification);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "An error occurred while sending background job finish notification. {exception}", e.ToString());
                    }
                }
            }
        }
    }

    #endregion

    #region [ -- Modify tasks -- ]

    /// <summary>
    /// Returns the project's logs newest first, or an empty list for an unknown project. They are
    /// read without tracking, and Mapster turns the mapping into the SQL select.
    /// </summary>
    public async Task<List<TaskRecorderProjectLogViewModel>> GetProjectLogs(Guid projectId)
    {
        return await _db.TaskRecorderProjectLogs
            .Include(x => x.Recorders)
            .Where(x => x.TaskRecordProjectId == projectId)
            .OrderByDescending(x => x.CreatedAt)
            .AsNoTracking()
            .ProjectToType<TaskRecorderProjectLogViewModel>()
            .ToListAsync();
    }

    /// <summary>
    /// Loads one log without tracking, with its recorders, its nodes ordered by EventTime, and its
    /// log events in the same order. Each node brings its Action, Event and ActionTemplate, and the
    /// template's events are ordered by SortSequence. The Nodes include is repeated because each
    /// ThenInclude branch needs its own chain, and a filtered include must be written the same way
    /// each time. AsSplitQuery sends one SQL query per collection instead of one join whose rows
    /// multiply.
    /// </summary>
    public async Task<TaskRecorderProjectLog> GetProjectLogDetails(Guid logId)
    {
        var log = await _db.TaskRecorderProjectLogs.AsNoTracking()
            .Include(x => x.Recorders)
            .Include(x => x.Nodes
                .OrderBy(c => c.EventTime))
            .ThenInclude(v => v.Action)
            .Include(x => x.Nodes
                .OrderBy(c => c.EventTime))
            .ThenInclude(v => v.Event)
            .Include(x => x.Nodes
                .OrderBy(c => c.EventTime))
            .ThenInclude(v => v.ActionTemplate)
            .ThenInclude(t => t.Events.OrderBy(x => x.SortSequence))
            .Include(x => x.LogEvents.OrderBy(v => v.EventTime))
            .AsSplitQuery()
            .FirstOrDefaultAsync(x => x.Id == logId);

        // A missing id throws NotFoundException instead of returning null.
        return log ?? throw new NotFoundException("Log not found");
    }

    /// <summary>
    /// Returns each log with at least one node for the given action, rebuilt as a new untracked
    /// object. Nodes holds only that action's nodes, while LogEvents holds all of the log's events.
    /// The result is an empty list when no log matches.
    /// </summary>
    public async Task<List<TaskRecorderProjectLog>> GetProjectLogsOptionsDetails(Guid actionId)
    {
        var log = await _db.TaskRecorderProjectLogs
            .Where(log => log.Nodes.Any(node => node.ActionId == actionId))
            .Include(x => x.Nodes
                .OrderBy(c => c.EventTime))
            .ThenInclude(v => v.Action)
            .Include(x => x.Nodes
                .OrderBy(c => c.EventTime))
            .ThenInclude(v => v.Event)
            .Include(x => x.Nodes
                .OrderBy(c => c.EventTime))
            .ThenInclude(v => v.ActionTemplate)
            .ThenInclude(t => t.Events.OrderBy(x => x.SortSequence))
            .Include(x => x.LogEvents.OrderBy(v => v.EventTime))
            .Select(log => new TaskRecorderProjectLog
            {
                Id = log.Id,

                // solo nodos del action
                Nodes = log.Nodes
                    .Where(node => node.ActionId == actionId)
                    .Select(node => new TaskRecorderProjectLogNode
                    {
                        Id = node.Id,
                        NodeType = node.NodeType,
                        ActionId = node.ActionId,
                        Action = node.Action,
                        ActionTemplate = node.ActionTemplate,
                        ActionTemplateId = node.ActionTemplateId,
                        StartTaskEventId = node.StartTaskEventId,
                        EndTaskEventId = node.EndTaskEventId,
                        SecondsCost = node.SecondsCost,
                        EventId = node.EventId,
                        Event = node.Event,
                        EventTime = node.EventTime,
                        SourceLogId = node.SourceLogId
                    })
                    .ToList(),

                // eventos generales (NO del action)
                LogEvents = log.LogEvents,

                CreatedAt = log.CreatedAt,
                LogDuration = log.LogDuration,
                TaskRecordProjectId = log.TaskRecordProjectId,
                Recorders = log.Recorders,
                SourceRecordId = log.SourceRecordId,
                SourceRecord = log.SourceRecord
            })
            .AsNoTracking()
            .ToListAsync();

        return log;
    }

    /// <summary>
    /// Moves every node and log event later than a cut time into a new log with the same project,
    /// recorders and source record. The cut time is taken from the first of these that exists: the
    /// time of the latest node whose loaded event is listed, then the time of the latest listed log
    /// event, then DateTime.Now. Example: nodes at 10:00, 10:05 and 10:10, and the listed event
    /// sits on the 10:05 node. The cut is 10:05, so only the 10:10 node and the events after 10:05
    /// move, because the comparison is strict.
    /// </summary>
    public async Task SplitLogByEvents(Guid logId, List<Guid> eventIds)
    {
        var log = await _db.TaskRecorderProjectLogs
           .Include(p => p.Recorders)
           .Include(x => x.Nodes.OrderBy(c => c.EventTime))
               .ThenInclude(v => v.Action)
           .Include(x => x.Nodes.OrderBy(c => c.EventTime))
               .ThenInclude(v => v.Event)
           .Include(x => x.LogEvents.OrderBy(v => v.EventTime))
           .AsTracking()
           .FirstOrDefaultAsync(x => x.Id == logId);

        // A missing log returns silently; this method does not throw like the other lookups.
        if (log == null)
            return;

        var nodes = log.Nodes
            .OrderBy(c => c.EventTime)
            .ToList();
        var logEvents = log.LogEvents
            .OrderBy(c => c.EventTime)
            .ToList();

        // The Event null check comes first, so EventId is read only for nodes whose event was
        // loaded.
        var lastAssignedNode = nodes.LastOrDefault(v => v.Event != null
            && eventIds.Contains(v.EventId!.Value));
        var lastAssignedEvent = lastAssignedNode == null ? logEvents.LastOrDefault(v => eventIds.Contains(v.Id))
            : logEvents.OrderBy(v => v.EventTime).LastOrDefault(v => v.EventTime < lastAssignedNode.EventTime);

        // With no match at all, the cut is the current local time, so only items stamped later
        // than now would move.
        var date = lastAssignedNode?.EventTime ?? lastAssignedEvent?.EventTime ?? DateTime.Now;
        var movedNodes = nodes.Where(x => x.EventTime > date).OrderBy(c => c.EventTime).ToList();
        var movedEvents = logEvents.Where(x => x.EventTime > date).OrderBy(c => c.EventTime).ToList();

        var duplicated = new TaskRecorderProjectLog()
        {
            Recorders = log.Recorders,
            TaskRecordProjectId = log.TaskRecordProjectId,
            SourceRecord = log.SourceRecord,
            SourceRecordId = log.SourceRecordId,
        };

        // Each moved entity is tracked, so taking it off the original log and adding it to the new
        // one changes its parent when the save runs.
        foreach (var node in movedNodes)
        {
            node.RemoveFromParent();
            duplicated.Nodes.Add(node);
        }

        foreach (var logEvent in movedEvents)
        {
            logEvent.RemoveFromParent();
            duplicated.LogEvents.Add(logEvent);
        }

        // A single save inserts the new log and re-parents the moved nodes and events. When
        // nothing moved, an empty log is still created. The original log stays and keeps only the
        // items up to the cut.
        await _db.TaskRecorderProjectLogs.AddAsync(duplicated);

        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Checks first that the log exists and throws a localized NotFoundException if it does not. It
    /// then deletes, by raw SQL, the finished process_video jobs whose custom_id equals the log id,
    /// followed by the log row itself. Raw SQL bypasses the change tracker, so entities already
    /// tracked by this context are not updated.
    /// </summary>
    public async Task DeleteTaskRecordProjectLog(Guid id)
    {
        if (await _db.TaskRecorderProjectLogs.AnyAsync(x => x.Id == id) == false)
            throw new NotFoundException(_localizer[SharedResourceConsts.TaskMinningLogNotFoundException]);

        const string sqlDeleteTaskRecordProjectLogSql =
            "DELETE FROM \"BusinessKit\".\"TaskRecorderProjectLogs\" WHERE \"Id\" = @id";

        const string sqlDeleteBackgroundJobsRelatedToTheLogVideo =
            "DELETE FROM public.background_jobs WHERE custom_id = @id and type = 'finished' and action = 'process_video'";

        // Both statements share this transaction. If the commit is not reached, disposal rolls
        // them back.
        await using var transaction = await _db.Database.BeginTransactionAsync();

        // The id is sent as a bound parameter and is not written into the SQL text.
        await _db.Database.ExecuteSqlRawAsync(sqlDeleteBackgroundJobsRelatedToTheLogVideo, GetParameter("id", id));

        await _db.Database.ExecuteSqlRawAsync(sqlDeleteTaskRecordProjectLogSql, GetParameter("id", id));

        await transaction.CommitAsync();
    }

    #endregion

    private static Npgsql.NpgsqlParameter GetParameter(string name, object value) => new(name, value);
}
