/*
 * Manages task record series: lists them with per-user edit rights and linked project names, finds
 * the series a recorder still has to fill, and creates, updates and deletes series. Every write
 * method saves through the shared PSDatabaseContext and then writes a security audit entry. After
 * that it pushes "RecordSeriesUpdated" over the TaskRecorderHub to the connections in the
 * resolver's ConnectedRecorders map whose RecorderId belongs to the affected recorders. The map's
 * keys are passed as connection ids, and its values carry the RecorderId that is matched.
 */
using Hangfire;
using MapsterMapper;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Hubs;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Shared.Enums;
using WelveLia.ViewModels.TaskRecorder;
using System.Linq.Expressions;

namespace WelveLia.Services.TaskMining;

public class TaskRecordSeriesService : ITaskRecordSeriesService
{
    private readonly PSDatabaseContext _db;
    private readonly IHubContext<TaskRecorderHub> _hubContext;
    private readonly TaskRecordersResolver _resolver;
    private readonly IDateTimeProvider _timeProvider;
    private readonly IAccessEvaluationService _accessEvaluationService;
    private readonly IMapper _mapper;
    private readonly ISecurityAuditService _securityAuditService;

    public TaskRecordSeriesService(PSDatabaseContext db, IHubContext<TaskRecorderHub> hubContext, TaskRecordersResolver resolver, IDateTimeProvider timeProvider, IAccessEvaluationService accessEvaluationService, IMapper mapper, ISecurityAuditService securityAuditService)
    {
        _db = db; 
        _hubContext = hubContext;
        _resolver = resolver;
        _timeProvider = timeProvider;
        _accessEvaluationService = accessEvaluationService;
        _mapper = mapper;
        _securityAuditService = securityAuditService;
    }
        
        /// <summary>
        /// Loads every series with its recorders, monitors, records and metadata, then keeps only
        /// the ids the access service returns. Output order follows the returned dictionary. Each
        /// kept series gets its edit flag, the projects its records were loaded into, and a
        /// position index.
        /// </summary>
        public async Task<List<TaskRecordSeriesViewModel>> GetTaskRecordSeriesList(UserDto user,
            CancellationToken cToken)
        {
            var taskRecordSeriesList = await _db.TaskRecordSeriesList.AsSplitQuery()
                .Include(x => x.Recorders)
                .ThenInclude(x => x.LinkedMonitors)
                .Include(x => x.TaskRecords)
                .ThenInclude(x => x.RecordMetadata)
                .ToListAsync(cToken);

            var checkRightsDict = await _accessEvaluationService.FilterReadableResourcesWithUpdateOperation<int>(user, 
                AccessRuleResourceType.TaskRecordSeries, taskRecordSeriesList.Select(x => x.Id.ToString()), false, cToken);

            var taskRecordSeriesListDto = new List<TaskRecordSeriesViewModel>();
            foreach (var (resourceId, isAllowToEdit) in checkRightsDict)
            {
                // The access service may return an id whose series is not in the loaded list; such
                // ids are skipped.
                var taskRecordSeries = taskRecordSeriesList.FirstOrDefault(x => x.Id == resourceId);
                if (taskRecordSeries != null)
                {
                    var taskRecordSeriesDto = _mapper.Map<TaskRecordSeriesViewModel>(taskRecordSeries);
                    taskRecordSeriesDto.IsAllowToEdit = isAllowToEdit;
                    taskRecordSeriesListDto.Add(taskRecordSeriesDto);
                }
            }

            // The filtered include drops project logs whose SourceRecordId is 0, so those logs
            // never link a project to a series.
            var projects = await _db.TaskRecorderProjects.AsSplitQuery()
                .Include(x => x.Logs.Where(c => c.SourceRecordId != 0))
                .AsSplitQuery()
                .ToListAsync(cToken);

            // Each tuple holds a project name and the distinct source record ids from its logs;
            // projects left with no ids are dropped.
            var recordsWithLinkedProject = projects.Select(project => (project.Name, project.Logs.Select(x => x.SourceRecordId).Distinct().ToList())).Where(x => x.Item2.Count > 0).ToList();

            int count = 0;

            foreach (var series in taskRecordSeriesListDto)
            {
                count++;
                // A project is listed when any of its source record ids equals the id of a record
                // in this series. For example, a project with ids [5, 9] is listed for a series
                // whose records are [9].
                series.RecordsLoadedToProjects = recordsWithLinkedProject.Where(x => 
                        x.Item2.Any(c => taskRecordSeriesList.First(r => r.Id == series.Id).TaskRecords.Any(r => r.Id == c)))
                    .Select(x => x.Name).ToList();
                
                // Index is 1-based and follows output order, so the first series gets 1.
                series.Index = count;
            }

            return taskRecordSeriesListDto;
        }
        
        /// <summary>
        /// Throws NotFoundException for an unknown recorder and returns an empty list for a
        /// recorder that is not activated.
        /// </summary>
        public async Task<IEnumerable<TaskRecordSeries>> GetTaskRecordSeriesList(int recorderId)
        {
            var recorder = await _db.TaskRecorders
                             .Include(x => x.LinkedMonitors)
                             .Include(x => x.TaskRecordSeriesList)
                             .ThenInclude(t => t.TaskRecords)
                             .ThenInclude(r => r.RecordMetadata)
                             .AsSplitQuery()
                             .FirstOrDefaultAsync(x => x.Id == recorderId)
                         ?? throw new NotFoundException("Recorder Not Found");

            if (!recorder.IsActivated)
            {
                return new  List<TaskRecordSeries>();
            }
            
            // The recorder's linked monitors, plus the monitor it is linked to (or -1 when there
            // is none), count as sources for the record check below.
            List<int> linkedMonitorIds = recorder.LinkedMonitors.Select(x => x.Id)
                .Append(recorder.LinkedToMonitorId??-1).ToList();

            // Keeps series whose SeriesCount is still above the number of records that have
            // metadata from this recorder or its monitors. With SeriesCount 3, a series with 2
            // such records is kept and one with 3 is not. The filter is not materialized, so each
            // count query runs against the context only when the caller enumerates the result.
            var list = recorder.TaskRecordSeriesList.Where(x => 
                x.SeriesCount > _db.UserTaskRecords.Count(r => r.TaskRecordSeriesId == x.Id && r.RecordMetadata.Any(m => m.RecorderId == recorderId
                                                                                                                        || linkedMonitorIds.Contains(m.RecorderId!.Value))));

            return list;
        }

        /// <summary>
        /// Read-only variant for one recorder: series linked to it are loaded untracked and mapped
        /// to view models, with no access filtering.
        /// </summary>
        public async Task<List<TaskRecordSeriesViewModel>> GetSeriesForRecorder(int recorderId, CancellationToken ct = default)
        {
            var entities = (await _db.TaskRecordSeriesList.AsSplitQuery()
                .Where(s => s.Recorders.Any(r => r.Id == recorderId))
                .Include(s => s.Recorders)
                .ThenInclude(r => r.LinkedMonitors)
                .Include(s => s.TaskRecords)
                .ThenInclude(r => r.RecordMetadata)
                .AsNoTracking()
                .ToListAsync(ct)).ToList();
            
            return _mapper.Map<List<TaskRecordSeriesViewModel>>(entities);
        }
        
            
    /// <summary>
    /// Creates a series and gives it a unique title. Links the expanded set of recorders, an
    /// optional project and an optional automation candidate, then saves, audits, notifies the
    /// linked connected recorders and returns the new id. Both lookups that throw run before the
    /// save, so a failure persists nothing.
    /// </summary>
    public async Task<int> AddNewTaskRecordSeries(TaskRecordSeries taskRecordSeries, Guid? projectId, Guid? automationCandidateId = null)
        {
            //fixing task title in case it already exists in database
            string title;
            var dbTask = await _db.TaskRecordSeriesList
                    .FirstOrDefaultAsync(task => task.Title == taskRecordSeries.Title); 
            if (dbTask != null)
            {
                // Loads every title that starts with the requested one; the exact match found
                // above is among them, so the list is never empty here.
                var existingTitles = (await _db.TaskRecordSeriesList
                        .Where(task => task.Title.StartsWith(taskRecordSeries.Title))
                        .ToListAsync())
                    .ToList();

                if (existingTitles.Count > 0)
                {
                    var existingNumbers = new HashSet<int>();

                    var endPart = "";
                    var startIndex = taskRecordSeries.Title.Length;
                    // For titles at least 3 characters longer than the base, the first and last
                    // extra characters are dropped and the rest is parsed as a number. "Report(1)"
                    // on base "Report" gives Substring(7, 1) = "1". The exact base title is
                    // skipped because its length difference is 0.
                    foreach (var task in existingTitles)
                        if (task.Title.Length - startIndex >= 3)
                        {
                            endPart = task.Title.Substring(startIndex + 1, task.Title.Length - 2 - startIndex);
                            // check if it is a number
                            if (int.TryParse(endPart, out var num)) // task name: length starts with 3 symbols and contains number in the end
                                existingNumbers.Add(num);
                        }
                        
                    // Picks the smallest positive number not yet taken: with "Report(1)" and
                    // "Report(3)" taken, the title becomes "Report(2)".
                    for (var i = 1; i < int.MaxValue; i++)
                        if (!existingNumbers.Contains(i))
                        {
                            title = taskRecordSeries.Title + '(' + i + ')';
                            taskRecordSeries.Title = title;
                            break;
                        }
                }
            }

            // Only the DateTime kind is set to UTC; the clock value itself is not converted.
            if (taskRecordSeries.DeadLine != null)
                taskRecordSeries.DeadLine = DateTime.SpecifyKind(taskRecordSeries.DeadLine.Value, DateTimeKind.Utc);

            if (taskRecordSeries.RecorderIds != null)
            {
                // Requested recorders are widened with their linked monitors and the monitor each
                // is linked to. The final null filter removes missing LinkedToMonitor values.
                // RecorderIds is rewritten to this widened set, which the notification step reads.
                var recorders = (await _db.TaskRecorders.Include(x => x.LinkedMonitors).Include(x => x.LinkedToMonitor).Where(x => taskRecordSeries.RecorderIds.Contains(x.Id)).AsSplitQuery().ToListAsync()).ToList();
                recorders = recorders.Where(x => x is not null).Union(recorders.SelectMany(x => x.LinkedMonitors)
                    .Union(recorders.Select(x => x.LinkedToMonitor))).Where(x => x is not null).ToList();
                taskRecordSeries.Recorders = recorders;
                taskRecordSeries.RecorderIds = recorders.Select(x => x.Id).ToList();
            }
            
            // Adding the series before the project link means the project gets the same tracked
            // instance, so one save inserts the series and the link.
            _db.TaskRecordSeriesList.Add(taskRecordSeries);
            
            if (projectId != null)
            {
                var project = await _db.TaskRecorderProjects.Include(taskRecorderProject => taskRecorderProject.TaskRecordSeriesList)
                              .FirstOrDefaultAsync(x => x.Id == projectId)
                              ?? throw new BadRequestException("Project not found");

                // Guards against a project whose series collection came back null before adding to
                // it.
                project.TaskRecordSeriesList ??= [];

                project.TaskRecordSeriesList.Add(taskRecordSeries);
            }

            if (automationCandidateId != null)
            {
                var isCandidateExist = await _db.AutomationCandidates.AnyAsync(candidate => candidate.Id == automationCandidateId.Value);
                if (!isCandidateExist)
                {
                    throw new NotFoundException("Automation candidate not found");
                }
                taskRecordSeries.AutomationCandidateId = automationCandidateId.Value;
            }
            
            // The database-generated Id is available only after this save; the audit entry and the
            // return value depend on it.
            await _db.SaveChangesAsync();
            
            await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Create,
                ActionResult = AuditOperationResult.Success,
                Resource = nameof(TaskRecordSeries),
                ResourceId = taskRecordSeries.Id.ToString(),
                Message = "Creating task record series",
                Payload = new { SeriesTitle = taskRecordSeries.Title }
            });
            
            //linked recorders
            var connectedRecorderModels = _resolver.ConnectedRecorders;
            // When RecorderIds is null, no connection matches and the notification goes to an
            // empty client list.
            var recordersForUpdateSeries = connectedRecorderModels.Where(x => taskRecordSeries.RecorderIds != null && taskRecordSeries.RecorderIds.Contains(x.Value.RecorderId)).Select(x => x.Key);

            await _hubContext.Clients.Clients(recordersForUpdateSeries!).SendAsync("RecordSeriesUpdated");
            return taskRecordSeries.Id;
        }

        /// <summary>
        /// Rewrites the recorder links of an existing series and notifies recorders connected both
        /// before and after the change. Returns the tracked entity with its record count filled in
        /// and its navigation collections trimmed.
        /// </summary>
        public async Task<TaskRecordSeries> UpdateTaskRecordSeries(TaskRecordSeries taskRecordSeries)
        {
            var taskRecordSeriesForUpdate = await _db.TaskRecordSeriesList
                .AsSplitQuery()
                .Include(x => x.Recorders)
                .Include(x => x.TaskRecords)
                .FirstOrDefaultAsync(x => x.Id == taskRecordSeries.Id);

            if (taskRecordSeriesForUpdate == null)
            {
                throw new NotFoundException("Series not found");
            }

            if (taskRecordSeriesForUpdate.Recorders == null)
            {
                taskRecordSeriesForUpdate.Recorders = new List<TaskRecorder>();
            }
            
            // Ids are captured before the change so that recorders removed from the series also
            // get the update message.
            var connectedRecorders = new List<int>();

            if (taskRecordSeriesForUpdate.Recorders.Count > 0)
            {
                connectedRecorders.AddRange(taskRecordSeriesForUpdate.Recorders.Select(x => x.Id));
            }

            // Called before the recorder links are rewritten, with the incoming series as
            // argument.
            taskRecordSeriesForUpdate.UpdateValidation(taskRecordSeries);

            // Requested recorders plus their linked monitors are added when not already present by
            // id, and unrequested ones are removed. Unlike creation, the monitor a recorder is
            // linked to is not added. A null RecorderIds removes every link.
            if (taskRecordSeries.RecorderIds != null)
            {
                taskRecordSeriesForUpdate.Recorders.RemoveAll(x => !taskRecordSeries.RecorderIds.Contains(x.Id));
                var recorders = await _db.TaskRecorders.Include(x => x.LinkedMonitors).Where(x => taskRecordSeries.RecorderIds.Contains(x.Id)).ToListAsync();
                recorders = recorders.Union(recorders.SelectMany(x => x.LinkedMonitors)).ToList();
                taskRecordSeries.Recorders = recorders;
                
                foreach (TaskRecorder item in taskRecordSeries.Recorders)
                {
                    if (taskRecordSeriesForUpdate.Recorders.FirstOrDefault(x => x.Id == item.Id) == null) // if element isn't exist yet
                    {
                        taskRecordSeriesForUpdate.Recorders.Add(item);
                    }
                }
                taskRecordSeriesForUpdate.RecorderIds = recorders.Select(x => x.Id).ToList();
            }
            else
            {
                taskRecordSeriesForUpdate.Recorders.Clear();
            }

            // Every recorder still linked after the change gets its UpdatedAt stamped with the
            // current UTC time.
            foreach (var x in taskRecordSeriesForUpdate.Recorders)
            {
                x.UpdatedAt = _timeProvider.UtcNow;
            }

            _db.TaskRecordSeriesList.Update(taskRecordSeriesForUpdate);
            
            await _db.SaveChangesAsync();
            
            await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Update,
                ActionResult = AuditOperationResult.Success,
                Resource = nameof(TaskRecordSeries),
                ResourceId = taskRecordSeriesForUpdate.Id.ToString(),
                Message = "Updating task record series",
                Payload = new { SeriesTitle = taskRecordSeriesForUpdate.Title }
            });
            
            // New ids are appended to the old ones; the Distinct call below merges recorders that
            // appear in both.
            if (taskRecordSeriesForUpdate.Recorders.Count > 0)
            {
                connectedRecorders.AddRange(taskRecordSeriesForUpdate.Recorders.Select(x => x.Id));
            }

            //linked recorders
            var connectedRecorderModels = _resolver.ConnectedRecorders;
            var recordersForNotify = connectedRecorderModels.Where(x => connectedRecorders.Distinct().Contains(x.Value.RecorderId)).Select(x => x.Key).ToList();

            // Sends only when at least one affected recorder is connected.
            if (recordersForNotify.Count != 0)
            {
                await _hubContext.Clients.Clients(recordersForNotify).SendAsync("RecordSeriesUpdated");
            }

            // Runs after the save. It clears each recorder's back-reference and replaces the
            // loaded records with their count, so the returned object carries no series–recorder
            // cycle.
            taskRecordSeriesForUpdate.Recorders.ForEach(x => x.TaskRecordSeriesList = null);
            taskRecordSeriesForUpdate.SeriesRecordsCount = taskRecordSeriesForUpdate.TaskRecords.Count;
            taskRecordSeriesForUpdate.TaskRecords = null;

            return taskRecordSeriesForUpdate;
        }

        /// <summary>
        /// Detaches the series from every project, then loads it with recorders, records, metadata
        /// and events. Its event screenshots and the series are removed, and all changes go in one
        /// save. An unknown id throws before anything is saved.
        /// </summary>
        public async Task DeleteTaskRecordSeries(int id)
        {
            var projects = await _db.TaskRecorderProjects
                .Include(x => x.TaskRecordSeriesList)
                .Where(x => x.TaskRecordSeriesList.Any(series => series.Id == id))
                .ToListAsync();

            foreach (var project in projects)
            {
                project.TaskRecordSeriesList = project.TaskRecordSeriesList.Where(series => series.Id != id).ToList();
            }

            var task = await _db.TaskRecordSeriesList.AsSplitQuery()
                           .Include(taskRecordSeries => taskRecordSeries.Recorders)
                           .Include(taskRecordSeries => taskRecordSeries.TaskRecords)
                              .ThenInclude(userTaskRecords => userTaskRecords.RecordMetadata)
                           .Include(taskRecordSeries => taskRecordSeries.TaskRecords)
                              .ThenInclude(userTaskRecords => userTaskRecords.UserEvents)
                           .FirstOrDefaultAsync(x => x.Id == id)
                       ?? throw new NotFoundException("Series not found");

            // Events without a screenshot give null ids here; they match no screenshot row.
            var screenshots = task.TaskRecords.SelectMany(x => x.UserEvents.Select(c => c.ScreenshotId)).ToList();
            // Screenshot ids are nullable Guids, so each row id is cast to match them in the
            // query.
            _db.TaskRecordScreenshots.RemoveRange(_db.TaskRecordScreenshots.Where(x => screenshots.Contains((Guid?)x.Id)));
            _db.TaskRecordSeriesList.Remove(task);

            await _db.SaveChangesAsync();
            
            await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Delete,
                ActionResult = AuditOperationResult.Success,
                Resource = nameof(TaskRecordSeries),
                ResourceId = id.ToString(),
                Message = "Deleting task record series",
                Payload = new { SeriesTitle = task.Title }
            });

            // Recorder ids come from the entity loaded in memory, so they can still be read after
            // the series row is deleted.
            var recordersIds = task.Recorders.Select(t => t.Id);

            //linked recorders
            var connectedRecorderModels = _resolver.ConnectedRecorders;

            var recordersForUpdateSeries = connectedRecorderModels.Where(x => recordersIds.Contains(x.Value.RecorderId)).Select(x => x.Key);

            // The message is sent even when no linked recorder is connected, in which case the
            // client list is empty.
            await _hubContext.Clients.Clients(recordersForUpdateSeries!).SendAsync("RecordSeriesUpdated");
        }
}
