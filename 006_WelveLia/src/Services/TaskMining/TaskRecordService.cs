using MapsterMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NuGet.Packaging;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.TaskRecorder;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Shared.Enums;
using WelveLia.ViewModels.TaskRecorder;
using System.Reflection;
using System.Text;

namespace WelveLia.Services.TaskMining;

/// <summary>
/// Stores recorded desktop sessions with their events, metadata and screenshots, turns them into
/// event logs and links them to analysis projects. Every write path ends in its own SaveChanges on
/// the shared context.
/// </summary>
public class TaskRecordService : ITaskRecordService
{
    private readonly ILogger<ITaskRecordService> _logger;
    private IMapper _mapper;
    private PSDatabaseContext _db;
    private ISecurityAuditService _securityAuditService;
    private IProjectSearchSettingsService _projectSearchSettingsService;

    public TaskRecordService(ILogger<TaskRecordService> logger,
        IMapper mapper,
        PSDatabaseContext db,
        ISecurityAuditService securityAuditService,
        IProjectSearchSettingsService projectSearchSettingsService)
    {
        _mapper = mapper;
        _db = db;
        _securityAuditService = securityAuditService;
        _projectSearchSettingsService = projectSearchSettingsService;
        _logger = logger;
    }

    /// <summary>
    /// Gets task record logs list
    /// </summary>
    /// <returns></returns>
    public async Task<List<TaskRecordViewModel>> GetTaskRecordLogsList(int? recordSeriesId)
    {
        // update record series id for get all
        if (recordSeriesId == -1)
        {
            // -1 becomes null, and the filter below then matches records whose series id is null,
            // that is, records outside any series.
            recordSeriesId = null;
        }

        var logs = await _db.UserTaskRecords
            .Where(x => x.TaskRecordSeriesId == recordSeriesId)
            .Include(x => x.UserEvents)
            .Include(x => x.RecordMetadata)
            .ThenInclude(x => x.Recorder)
            .OrderBy(x => x.Id)
            .AsSplitQuery()
            .ToListAsync();

        // Only associations with a source record id other than 0 are loaded, so those with id 0
        // never count as links.
        var allProjects = await _db.TaskRecorderProjects
            .Include(x => x.Logs
                .Where(c => c.SourceRecordId != 0))
            .AsSplitQuery()
            .ToListAsync();

        // Pairs each project name with the distinct record ids linked to it. Projects without
        // links are dropped, so they never show up in LoadedToProjects.
        var projectList = allProjects
            .Select(project => (
                project.Name,
                logIds: project.Logs
                    .Select(x => x.SourceRecordId)
                    .Distinct()
                    .ToList()
            ))
            // select only non empty list of logs
            .Where(x => x.logIds.Count > 0)
            .ToList();

        // Map data using mapster
        var response = _mapper.Map<List<TaskRecordViewModel>>(logs);

        foreach (var series in response)
        {
            // Distinct above means a project is named once per record even if linked several
            // times.
            series.LoadedToProjects = projectList
                .Where(x => x.logIds.Contains(series.Id))
                .Select(x => x.Name)
                .ToList();

            // Keeps one metadata entry per recorder name. All entries without a recorder share the
            // null key and collapse into one.
            series.RecordMetadata = series.RecordMetadata
                .DistinctBy(x => x.Recorder?.Name).ToList();
        }

        return response;
    }

    /// <summary>
    /// Gets task record log id by record synchronisation id
    /// </summary>
    /// <param name="synchronisationId"></param>
    /// <returns></returns>
    public async Task<int?> GetTaskRecordLogIdBySynchronisationId(Guid synchronisationId)
    {
        var taskRecord = await _db.UserTaskRecords
            .FirstOrDefaultAsync(x => x.SynchronisationId == synchronisationId);

        // Null when no record carries this synchronisation id.
        return taskRecord?.Id;
    }

    /// <summary>
    /// Gets full information of task record from DB
    /// </summary>
    /// <param name="logId"></param>
    /// <returns></returns>
    public async Task<UserTaskRecord> GetTaskRecordLogWithDetails(int logId)
    {
        // The filtered include sorts each record's events by EventTime.
        var taskRecord = await _db.UserTaskRecords
            .Include(x => x.UserEvents.OrderBy(e => e.EventTime))
            .ThenInclude(x => x.MetadataDimensional)
            .Include(x => x.RecordMetadata)
            .ThenInclude(x => x.Recorder)
            .OrderBy(x => x.Id)
            .AsSplitQuery()
            .FirstOrDefaultAsync(x => x.Id == logId)
            ?? throw new NotFoundException("Log not found");

        // Overriding the base behavior of metadata serialization and preventing recording dependent logs
        foreach (var metadata in taskRecord.RecordMetadata)
        {
            if (metadata.Recorder != null)
            {
                // Cleared before returning, so serializing the record does not pull in what the
                // recorder is linked to.
                metadata.Recorder.LinkedToMonitor = null;
            }
        }
        
        return taskRecord;
    }

    /// <summary>
    /// Adds log to project
    /// </summary>
    /// <param name="logIds"></param>
    /// <param name="projectIds"></param>
    /// <returns></returns>
    public async Task AddLogToProject(IEnumerable<int> logIds, Guid[] projectIds)
    {
        // convert id list to list
        var logIdsList = logIds.ToList();

        // Load search settings asynchronously.
        var projectLogList = new List<TaskRecorderProjectLog>();
        // One entry per mask, each carrying its project's SearchOnlyStartSequence flag so the loop
        // below needs no further settings lookups.
        var projectMaskMaps = new List<(Guid ProjectId, string Mask, UserEventMaskSetting MaskSetting, bool SearchOnlyStartSequence)>();
        var projectEventMasks = new Dictionary<Guid, UserEventMaskSetting>();

        foreach (var projectId in projectIds)
        {
            // One settings call per project, awaited in turn.
            var setting = await _projectSearchSettingsService
                .GetProjectSearchSettings(projectId);
            projectEventMasks[projectId] = setting.EventMask;

            foreach (var mask in setting.UserEventMasks)
            {
                projectMaskMaps.Add((projectId, mask.EventMask, mask, setting.SearchOnlyStartSequence));
            }
        }

        // Load existing project-log associations in a single query.
        var existingAssociations = await _db.TaskRecorderProjectLogs
            .Where(x => projectIds.Contains(x.TaskRecordProjectId) && logIdsList.Contains(x.SourceRecordId.Value))
            .Select(x => new { x.TaskRecordProjectId, SourceRecordId = x.SourceRecordId.Value })
            .ToListAsync();

        // HashSet for O(1) duplicate check lookups.
        var existingSet = new HashSet<(Guid TaskRecordProjectId, int SourceRecordId)>(
            existingAssociations.Select(x => (x.TaskRecordProjectId, x.SourceRecordId)));

        // Load all needed records in a single query into a Dictionary for fast lookup.
        var recordsDict = await _db.UserTaskRecords
            .Include(t => t.UserEvents).Include(t => t.RecordMetadata).ThenInclude(m => m.Recorder)
            .Where(t => logIdsList.Contains(t.Id))
            .ToDictionaryAsync(r => r.Id);

        // create project log model for each selected log
        foreach (var logId in logIdsList)
        {
            // Null for ids with no stored record; such ids are passed over without an error.
            var record = recordsDict.GetValueOrDefault(logId);

            // add log to each project if it is not exist
            foreach (var projectId in projectIds)
            {
                // record exist
                if (record != null)
                {
                    // O(1) existence check instead of N+1 database hit.
                    var alreadyExists = existingSet.Contains((projectId, record.Id));

                    // existingSet holds only rows already in the database, not rows added in this
                    // call. A log id or project id given twice in the input therefore yields two
                    // new rows.
                    if (!alreadyExists)
                    {
                        // Handle search settings using the pre-loaded list
                        var timeFilteredEvents = record.UserEvents;
                        var mapsForProject = projectMaskMaps.Where(m => m.ProjectId == projectId).ToList();

                        // Without masks for this project or without events, the association keeps
                        // every event of the record.
                        if (mapsForProject.Count > 0 && record.UserEvents.Count > 0)
                        {
                            var userEvents = record.UserEvents.ToList();
                            var firstMatchIndex = -1;

                            foreach (var mapItem in mapsForProject)
                            {
                                var (_, mask, maskSetting, searchOnlyStartSequence) = mapItem;
                                // Built from the first event only, with "*" for each field the
                                // setting leaves out. With only ProcessName enabled and a first
                                // event in "notepad", this gives "<*>,<notepad>,<*>,<*>,<*>".
                                // Fields are joined by "," with no space, unlike the ", " used for
                                // EventMask in ParseTaskRecordToLog, so it only equals stored
                                // masks written in this comma-only form.
                                var eventMask = $"<{(maskSetting.EventType ? userEvents[0].EventType.ToString() : "*")}>," +
                                                $"<{(maskSetting.ProcessName ? userEvents[0].ProcessName : "*")}>," +
                                                $"<{(maskSetting.WindowTitle ? userEvents[0].WindowTitle : "*")}>," +
                                                $"<{(maskSetting.ControlType ? userEvents[0].ControlType : "*")}>," +
                                                $"<{(maskSetting.ControlContent ? userEvents[0].ControlContent : "*")}>";

                                // With start-only search, a recording whose first event does not
                                // produce this exact mask string skips to the next mask. Without
                                // start-only search, the mismatch is ignored and the subsequence
                                // search runs anyway.
                                if (eventMask != mask && searchOnlyStartSequence)
                                    continue;

                                if (searchOnlyStartSequence)
                                {
                                    // A start-only match keeps the whole recording and stops
                                    // checking the other masks of this project.
                                    firstMatchIndex = 0;
                                    timeFilteredEvents = record.UserEvents;
                                    break;
                                }

                                // Search for the subsequence mask
                                var first = userEvents[0];
                                // Yields, lazily, the indices of events whose enabled fields equal
                                // those of the first event. ControlContent is compared by
                                // substring, not equality. Index 0 compares the first event with
                                // itself, so it comes first whenever its own fields satisfy the
                                // test.
                                var indices = record.UserEvents
                                    .Select((evt, index) =>
                                        (!maskSetting.EventType || evt.EventType == first.EventType) &&
                                        (!maskSetting.ProcessName || evt.ProcessName == first.ProcessName) &&
                                        (!maskSetting.WindowTitle || evt.WindowTitle == first.WindowTitle) &&
                                        (!maskSetting.ControlType || evt.ControlType == first.ControlType) &&
                                        (!maskSetting.ControlContent || evt.ControlContent.Contains(first.ControlContent)) ? index : -1)
                                    .Where(index => index != -1);

                                foreach (var index in indices)
                                {
                                    // i stops at Count - index - 1, so index + i never passes the
                                    // last event. A start index on the last event runs no
                                    // iterations.
                                    for (var i = 1; i < record.UserEvents.Count - index; i++)
                                    {
                                        // True when any enabled field differs from the event just
                                        // before, with ControlContent again tested by substring.
                                        var eventChanged = (maskSetting.EventType && userEvents[index + i].EventType != userEvents[index + i - 1].EventType) ||
                                                           (maskSetting.ProcessName && userEvents[index + i].ProcessName != userEvents[index + i - 1].ProcessName) ||
                                                           (maskSetting.WindowTitle && userEvents[index + i].WindowTitle != userEvents[index + i - 1].WindowTitle) ||
                                                           (maskSetting.ControlType && userEvents[index + i].ControlType != userEvents[index + i - 1].ControlType) ||
                                                           (maskSetting.ControlContent && !userEvents[index + i].ControlContent.Contains(userEvents[index + i - 1].ControlContent));

                                        var firstEventPropertyMatches =
                                            (!maskSetting.EventType || userEvents[index + i].EventType == userEvents[index].EventType) &&
                                            (!maskSetting.ProcessName || userEvents[index + i].ProcessName == userEvents[index].ProcessName) &&
                                            (!maskSetting.WindowTitle || userEvents[index + i].WindowTitle == userEvents[index].WindowTitle) &&
                                            (!maskSetting.ControlType || userEvents[index + i].ControlType == userEvents[index].ControlType) &&
                                            (!maskSetting.ControlContent || userEvents[index + i].ControlContent.Contains(userEvents[index].ControlContent));

                                        // The first i where the event neither changed from its
                                        // predecessor nor left the start event's values ends the
                                        // run. Take(i) keeps events index through index + i - 1,
                                        // without event index + i. For example, index 2 and i 3
                                        // keep events 2, 3 and 4.
                                        if (!eventChanged && firstEventPropertyMatches)
                                        {
                                            firstMatchIndex = index;
                                            timeFilteredEvents = record.UserEvents.Skip(index).Take(i).ToList();
                                            break;
                                        }
                                    }

                                    // Only the index loop is left here. The loop over masks goes
                                    // on, so a later mask can replace timeFilteredEvents.
                                    if (firstMatchIndex != -1) break;
                                }
                            }
                        }

                        // Add the new Project to DB in the Project<>Logs table
                        var projectLog = ParseTaskRecordToLog<TaskRecorderProjectLog, TaskRecorderProjectLogNode, TaskRecorderProjectLogEvent>(
                            new UserTaskRecord { Id = record.Id, StartTime = record.StartTime, RecordMetadata = record.RecordMetadata, UserEvents = timeFilteredEvents.ToList() },
                            projectEventMasks[projectId]);
                        projectLog.TaskRecordProjectId = projectId;
                        projectLogList.Add(projectLog);
                    }
                }
            }
        }

        // Batch insert all new associations in a single operation.
        await _db.TaskRecorderProjectLogs.AddRangeAsync(projectLogList);
        // All new associations go in with one SaveChanges, so a failure stores none of them.
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Parse <see cref="UserTaskRecord"/> object to <see cref="TaskRecorderLog"/> object and save it on DB.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="U"></typeparam>
    /// <typeparam name="V"></typeparam>
    /// <param name="taskRecord"></param>
    /// <param name="eventMaskSettings">Event mask settings for filtering event columns.</param>
    /// <returns></returns>
    public T ParseTaskRecordToLog<T, U, V>(UserTaskRecord taskRecord, UserEventMaskSetting eventMaskSettings)
        where T : ITaskRecorderLog<U, V>, new()
        where U : ITaskRecorderLogNode, new()
        where V : ITaskRecorderLogEvent, new()
    {
        // create a new task recorder log model
        var newLog = new T
        {
            Id = Guid.NewGuid(),
            CreatedAt = taskRecord.StartTime,
            // initialize log events collection
            LogEvents = new List<V>(),
            // initialize nodes collection
            Nodes = new List<U>(),
            SourceRecordId = taskRecord.Id,
            Recorders = new List<Domain.TaskRecorder.Entities.TaskRecorder>()
        };

        // Adding related recorders from metadata
        newLog.Recorders.AddRange(taskRecord.RecordMetadata
            // to deal with the potential null
            .Where(x => x.Recorder != null)
            .Select(x => x.Recorder)
            .DistinctBy(x => x.Id));

        // create a temporary in-memory list for events
        var events = new List<V>();
        // add task recorder events to in-memory list for sorting process purpose
        events.AddRange(taskRecord.UserEvents
            .Select(x => new V
            {
                Id = Guid.NewGuid(),
                EventId = x.Id,
                EventTime = x.EventTime,
                Type = ((int)x.EventType).ToString(),
                Info = x.ControlContent,
                TargetName = x.ControlType,
                SourceLogId = newLog.Id,
                EventMask = new StringBuilder()
                    .Append($"<{(eventMaskSettings.EventType ? x.EventType.ToString() : "*")}>, ")
                    .Append($"<{(eventMaskSettings.ProcessName ? x.ProcessName : "*")}>, ")
                    .Append($"<{(eventMaskSettings.WindowTitle ? x.WindowTitle : "*")}>, ")
                    .Append($"<{(eventMaskSettings.ControlType ? x.ControlType : "*")}>, ")
                    .Append($"<{(eventMaskSettings.ControlContent ? x.ControlContent : "*")}>")
                    .ToString(),
                ProcessName = x.ProcessName
            })
        );

        // Transfer screenshot ids
        if (typeof(V).GetProperties().Any(x => x.Name == nameof(TaskRecorderLogEvent.ScreenshotId)))
        {
            // Reflection is used because the V constraint exposes no ScreenshotId. Only event
            // types that declare the property get here.
            foreach (var taskRecorderLogEvent in events)
            {
                // Check if this log type has screenshots
                var screenshotId = taskRecord.UserEvents.FirstOrDefault(x => x.Id == taskRecorderLogEvent.EventId)?.ScreenshotId;
                // Sets ScreenshotId by name. The value is null when the source event has no
                // screenshot or none matches EventId.
                taskRecorderLogEvent.GetType().InvokeMember(
                    nameof(TaskRecorderLogEvent.ScreenshotId),
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty,
                    Type.DefaultBinder,
                    taskRecorderLogEvent,
                    new object[] { screenshotId });
            }
        }

        // sorting in-memory list
        events = events.OrderBy(x => x.EventTime).ToList();

        // Events are sorted by time, so LogEvents and Nodes are in time order and LogDuration is
        // last minus first. Events at 10:00:00 and 10:05:30 give 5 minutes 30 seconds; no events
        // give zero.
        foreach (var log in events)
        {
            // add log events to TaskRecordLog
            newLog.LogEvents.Add(log);

            // Create the new Node object and add it to the Task Recorder Log object.
            newLog.Nodes.Add(new U()
            {
                NodeType = LogNodeType.TaskRecorderEvent,
                EventId = log.Id,
                EventTime = log.EventTime,
                SourceLogId = newLog.Id
            });
        }

        // get lognode time between the earliest and latest lognode times
        newLog.LogDuration = newLog.LogEvents.Count == 0
            ? TimeSpan.Zero
            : newLog.LogEvents.Last().EventTime -
              newLog.LogEvents.First().EventTime;

        // return the resulting log for processing
        return newLog;
    }

    /// <summary>
    /// Removes selected log
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task DeleteTaskRecordLog(int id)
    {
        // find record by id
        var record = await _db.UserTaskRecords
            .Include(x => x.UserEvents)
            .Include(x => x.RecordMetadata)
            .AsSplitQuery()
            .FirstOrDefaultAsync(x => x.Id == id)
            ?? throw new NotFoundException("Log not found");
        
        // Events and metadata are loaded so the context tracks them along with the record. What
        // happens to them on delete follows the model's delete behavior.
        _db.UserTaskRecords.Remove(record);

        // save all changes
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Creates task record
    /// </summary>
    /// <param name="userTaskRecordRequest"></param>
    /// <returns></returns>
    public async Task<int> CreateTaskRecord(CreateUserTaskRecordRequest userTaskRecordRequest)
    {
        // get metadata dimensional from first record metadata element
        var metadata = userTaskRecordRequest.RecordMetadata.FirstOrDefault();

        // get similar metadata from DB
        var metadataDimensional = metadata == null ? null : await _db.MatadataEvents.FirstOrDefaultAsync(x =>
            x.RecorderId == metadata.RecorderId &&
            x.ScreenWidth == metadata.ScreenWidth &&
            x.ScreenHeight == metadata.ScreenHeight &&
            x.OsVersion == metadata.OsVersion &&
            x.RecorderVersion == metadata.RecorderVersion &&
            x.UserName == metadata.UserName);

        // if metadata from db is null, then create new metadata, else add existed metadata to request
        if (metadataDimensional != null)
        {
            // Reuses a stored metadata row with the same recorder, screen, OS, versions and user,
            // so events point to one shared row. Only the local variable changes; the request's
            // RecordMetadata list is mapped as given.
            metadata = metadataDimensional;
        }

        // create record using mapper
        var taskRecord = _mapper.Map<UserTaskRecord>(userTaskRecordRequest);

        // add metadata to every event when record is completed
        foreach (var userEvent in taskRecord.UserEvents)
        {
            // by synchronization only
            if (userTaskRecordRequest.SynchronisationTimeCompensation != null)
            {
                // The compensation shifts every event. For example, +2 seconds moves 10:00:00 to
                // 10:00:02.
                userEvent.EventTime += userTaskRecordRequest.SynchronisationTimeCompensation.Value;
            }

            if (userTaskRecordRequest.RecordMetadata.Count > 0)
            {
                // Every event gets this one metadata entry, even when the request carries several.
                userEvent.MetadataDimensional = metadata;
            }
        }

        // add record to DB
        _db.UserTaskRecords.Add(taskRecord);

        // save all changes
        await _db.SaveChangesAsync();

        // The id is set by SaveChanges.
        return taskRecord.Id;
    }

    /// <summary>
    /// Adds log to project by search record for id by record synchronisation id and send to @"AddLogToProject"
    /// </summary>
    public async Task AddLogToProjectBySynchronisationId(Guid synchronisationId)
    {
        // get task record by id
        var record = await _db.UserTaskRecords
            .FirstOrDefaultAsync(x => x.SynchronisationId == synchronisationId);

        // return if task record is null
        if (record == null) return;

        // if record exists, get selected project by id
        var projectIds = await _db.TaskRecordSeriesList
            .Where(t => t.Id == record.TaskRecordSeriesId)
            .SelectMany(t => t.TaskRecorderProjects.Select(p => p.Id))
            .ToArrayAsync();

        // if selected project by id is empty then return
        if (projectIds.Length == 0)
            return;

        // add log to project
        await AddLogToProject(new[] { record.Id }, projectIds);
    }

    /// <summary>
    /// Replaces the events of an existing record and sets its end time, or creates a new record
    /// when no record has the request's id. The metadata lookup is limited to rows already tied to
    /// this record.
    /// </summary>
    public async Task<int> UpdateRecordData(CreateUserTaskRecordRequest userTaskRecordRequest)
    {
        // get metadata dimensional from first record metadata element
        var metadata = userTaskRecordRequest.RecordMetadata.FirstOrDefault();
        
        // get existing metadata for task record with the same recorder id
        var metadataDimensional = metadata == null ? null : await _db.MatadataEvents
            .FirstOrDefaultAsync(x => 
                x.RecorderId == metadata.RecorderId &&
                x.UserTaskRecordId == userTaskRecordRequest.Id &&
                x.ScreenWidth == metadata.ScreenWidth &&
                x.ScreenHeight == metadata.ScreenHeight &&
                x.OsVersion == metadata.OsVersion &&
                x.RecorderVersion == metadata.RecorderVersion &&
                x.UserName == metadata.UserName);

        // if metadata from db is null, then create new metadata, else add existed metadata to request
        if (metadataDimensional != null)
        {
            metadata = metadataDimensional;
            
            // The request's metadata list is swapped for the stored row, so its events and any
            // later use of the list refer to it.
            userTaskRecordRequest.RecordMetadata.Clear();
            userTaskRecordRequest.RecordMetadata.Add(metadataDimensional);
        }
        // add metadata to every event when record is completed
        foreach (var userEvent in userTaskRecordRequest.UserEvents)
        {
            // by synchronization only
            if (userTaskRecordRequest.SynchronisationTimeCompensation != null)
            {
                userEvent.EventTime += userTaskRecordRequest.SynchronisationTimeCompensation.Value;
            }
            
            if (userTaskRecordRequest.RecordMetadata.Count > 0)
            {
                userEvent.MetadataDimensional = metadata;
            }
        }
        
        // check if TaskRecord exists
        var record = await _db.UserTaskRecords
            .Include(x => x.RecordMetadata)
            .FirstOrDefaultAsync(x => x.Id == userTaskRecordRequest.Id);

        // add data/metadata to existed record, else create new
        if (record != null && metadata != null && !record.RecordMetadata.Any(x => x.RecorderId == metadata.RecorderId && x.UserTaskRecordId == metadata.UserTaskRecordId))
        {
            // Metadata is attached only when the record has none with the same recorder id and
            // record id.
            record.RecordMetadata.Add(metadata);
        }
        
        if (record != null)
        {
            // Events are replaced wholesale, not merged. The earlier events drop out of the
            // collection, and their fate follows the model configuration.
            record.UserEvents = new List<UserEvent>();
            record.EndTime = userTaskRecordRequest.EndTime;

            foreach (var userEvent in userTaskRecordRequest.UserEvents)
            {
                record.UserEvents.Add(_mapper.Map<UserEvent>(userEvent));
            }

            // save all changes
            await _db.SaveChangesAsync();

            return userTaskRecordRequest.Id;
        }

        // No record has this id, so a new one is created; the returned id comes from the database,
        // not from the request.
        return await CreateTaskRecord(userTaskRecordRequest);
    }

    /// <summary>
    /// Insert a list of images
    /// </summary>
    /// <param name="files"></param>
    /// <returns></returns>
    public async Task InsertImages(IFormFileCollection files)
    {
        // Empty files are passed over.
        foreach (var formFile in files.Where(formFile => formFile.Length > 0))
        {
            // The form field name must parse as a Guid and becomes the screenshot id. Files with
            // other names are ignored without an error.
            var isGuid = Guid.TryParse(formFile.Name, out var id);

            if (isGuid)
            {
                // The whole file is buffered in memory before it is stored.
                await using var ms = new MemoryStream();
                await formFile.CopyToAsync(ms);

                var fileBytes = ms.ToArray();

                // All screenshots are saved by one SaveChanges, so an id already in the table
                // fails the whole batch.
                _db.TaskRecordScreenshots.Add(new TaskRecordScreenshot
                {
                    Id = id,
                    Bytes = fileBytes
                });
            }
        }

        // save all changes
        await _db.SaveChangesAsync();
    }
    
    /// <summary>
    /// Gets task record screenshot by id
    /// </summary>
    /// <param name="id"></param>
    /// <param name="resolution"></param>
    /// <returns></returns>
    public async Task<byte[]> GetTaskRecordScreenshot(Guid id,  int resolution = 100)
    {
        // find screenshot by id
        var screenshot = await _db.TaskRecordScreenshots.FirstOrDefaultAsync(x => x.Id == id)
                         ?? throw new NotFoundException("Screenshot not found");

        return screenshot.Bytes;
    }
}
