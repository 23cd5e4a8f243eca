/*
 * Loads task recorder projects from the EF Core context, with their logs, log events, nodes,
 * recorders, series and actions, and returns them as detail views or as the raw entity. The list
 * methods load every project and pass it, with the user, to GetAccessedTaskRecorderProjects. They
 * then hand both results to MapProjectsToDetails. The detail methods load one project by id and
 * throw a localized NotFoundException when it is absent. They drop hidden log events and nodes,
 * map with Mapster, and fill each log's source series title from a separate load of all series.
 * Every query is no-tracking, so returned entities are detached from the context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Domain.TaskRecorder.Interfaces;
using WelveLia.Infrastructure.Clickhouse.Repositories;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Shared;
using WelveLia.ViewModels.TaskRecorder;

namespace WelveLia.Services.TaskMining;

public partial class TaskRecorderProjectService : ITaskRecorderProjectService
{
    /// <summary>
    /// Mapster mapper that turns the filtered project entity into TaskRecorderProjectDetails in the
    /// detail methods.
    /// </summary>
    private readonly IMapper _mapper;

    private readonly ISecurityAuditService _securityAuditService;
    private readonly PSDatabaseContext _db;
    private readonly ITaskRecorderProjectLogService _taskRecorderProjectLogService;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly IGrayLogRepository _grayLogRepository;
    private readonly IProcessEstimateService _processEstimateService;
    private readonly IAccessEvaluationService _accessEvaluationService;
    private readonly INotificationService _notificationService;
    private readonly IUsersService _usersService;
    // the names the other pieces of this class give the same dependencies
    private PSDatabaseContext _context => _db;
    /// <summary>
    /// Each alias is an expression-bodied property that reads the field, so it returns the very
    /// instance held in _db.
    /// </summary>
    private PSDatabaseContext _dbContext => _db;
    private PSDatabaseContext _databaseContext => _db;
    private PSDatabaseContext _applicationDbContext => _db;
    private PSDatabaseContext context => _db;
    private ISecurityAuditService _securityLogService => _securityAuditService;
    private IAccessEvaluationService _accessEvaluation => _accessEvaluationService;
    private IUsersService _userService => _usersService;
    private ITaskRecorderProjectLogService _projectLogService => _taskRecorderProjectLogService;
    private IProcessEstimateService _fteProjectProvider => _processEstimateService;
    private IStringLocalizer<SharedResource> _stringLocalizer => _localizer;
    private IAccessEvaluationService _resourceControlService => _accessEvaluationService;

    /// <summary>
    /// Only stores the injected dependencies; no work or queries happen until a method is called.
    /// </summary>
    public TaskRecorderProjectService(
        IMapper mapper,
        ISecurityAuditService securityAuditService,
        PSDatabaseContext db,
        ITaskRecorderProjectLogService taskRecorderProjectLogService, 
        IStringLocalizer<SharedResource> localizer, 
        IGrayLogRepository grayLogRepository, 
        IProcessEstimateService processEstimateService,
        IAccessEvaluationService accessEvaluationService,
        INotificationService notificationService,
        IUsersService usersService
        )
    {
        _mapper = mapper;
        _securityAuditService = securityAuditService;
        _db = db;
        _taskRecorderProjectLogService = taskRecorderProjectLogService;
        _localizer = localizer;
        _grayLogRepository = grayLogRepository;
        _processEstimateService = processEstimateService;
        _accessEvaluationService = accessEvaluationService;
        _notificationService = notificationService;
        _usersService = usersService;
    }

    /// <summary>
    /// IgnoreQueryFilters means projects excluded by any global query filter are loaded too.
    /// AsSplitQuery issues one SQL query per collection include instead of one joined query whose
    /// rows multiply across logs, events, metas and recorders.
    /// </summary>
    public async Task<IEnumerable<TaskRecorderProjectDetails>> GetTaskRecorderProjectsList(UserDto user, CancellationToken cToken)
    {
        var projects = await _db.TaskRecorderProjects.AsNoTracking()
            .IgnoreQueryFilters()
            .AsSplitQuery()
            .Include(x => x.Nodes)
            .ThenInclude(x => x.Event)
            .Include(x=> x.Logs).ThenInclude(x => x.Nodes)
            .Include(x=> x.Logs)
            .ThenInclude(x => x.LogEvents).ThenInclude(x=> x.Metas)
            .Include(x=> x.Logs).ThenInclude(x=> x.Recorders)
            .Include(x=> x.TaskRecordSeriesList).ThenInclude(x => x.Recorders)
            .Include(x=> x.Actions).ThenInclude(x=>x.Nodes).ThenInclude(x=>x.Event)
            .OrderBy(x=> x.CreatedOn)
            .ToListAsync(cToken);

        // Access checks are delegated; the full project list and the returned dictionary are both
        // passed on to the mapping step.
        var projectsDict = await GetAccessedTaskRecorderProjects(user, projects, cToken);

        // Uses the mapper's default for its third argument, unlike the short list, which passes
        // false.
        return MapProjectsToDetails(projects, projectsDict);
    }

    /// <summary>
    /// Unlike the full list, this skips project-level nodes, action nodes and event metas. It
    /// orders logs by CreatedAt and their events by EventTime through ordered includes.
    /// </summary>
    public async Task<IEnumerable<TaskRecorderProjectDetails>> GetTaskRecorderProjectsShortList(UserDto user, CancellationToken cToken)
    {
        var projects = await _db.TaskRecorderProjects.AsNoTracking()
            .IgnoreQueryFilters()
            .AsSplitQuery()
            .Include(x=> x.Logs.OrderBy(l=> l.CreatedAt))
            .ThenInclude(x => x.LogEvents.OrderBy(l=> l.EventTime))
            .Include(x=> x.Logs).ThenInclude(x => x.Nodes).ThenInclude(x => x.Event)
            .Include(x=> x.Logs).ThenInclude(x=> x.Recorders)
            .Include(x=> x.TaskRecordSeriesList).ThenInclude(x => x.Recorders) 
            .Include(x=> x.Actions)
            .OrderBy(x=> x.CreatedOn)
            .ToListAsync(cToken);

        var projectsDict = await GetAccessedTaskRecorderProjects(user, projects, cToken);

        // Passing false is the only difference in the mapping call from the full list.
        return MapProjectsToDetails(projects, projectsDict, false);
    }

    public async Task<TaskRecorderProjectDetails> GetTaskRecorderProjectDetails(Guid projectId, UserDto user,
        CancellationToken cToken)
    {
        var project = await _db.TaskRecorderProjects.AsNoTracking()
            .IgnoreQueryFilters()
            .AsSplitQuery()
            .Include(x => x.Nodes)
            .ThenInclude(x => x.Event)
            .Include(x => x.Logs).ThenInclude(x => x.Nodes).ThenInclude(x => x.Event)
            .Include(x => x.Logs)
            .ThenInclude(x => x.LogEvents.OrderBy(l => l.EventTime))
            .Include(x => x.Logs.OrderBy(l => l.CreatedAt))
            .Include(x => x.Logs).ThenInclude(x => x.Nodes)
            .Include(x => x.Logs).ThenInclude(x => x.Recorders)
            .Include(x => x.TaskRecordSeriesList).ThenInclude(x => x.Recorders)
            .Include(x => x.Actions)
            .FirstOrDefaultAsync(x => x.Id == projectId);

        // FirstOrDefaultAsync yields null when no project has this id, which becomes a localized
        // not-found error.
        if (project == null)
            throw new NotFoundException(string.Format(_localizer["ProjectWithIdNotFound"], projectId));

        // The filtering changes only the detached, untracked entities, so nothing hidden is
        // removed from the database.
        project.Logs.ForEach(x =>
        {
            x.LogEvents = x.LogEvents.Where(c => !c.IsHidden).ToList();
            // The property pattern keeps a node whose event is null or not hidden and drops only
            // events with IsHidden true. The explicit cast throws if Event holds a different
            // non-null type.
            x.Nodes = x.Nodes.Where(c => ((TaskRecorderProjectLogEvent)c.Event) is not { IsHidden: true }).ToList();
        });

        // Mapping runs after filtering, so hidden events and nodes never reach the result.
        var result = _mapper.Map<TaskRecorderProjectDetails>(project);

        // Every series is loaded with all its records so each log's source can be matched in
        // memory.
        var series = await _db.TaskRecordSeriesList.Include(x=> x.TaskRecords).ToListAsync(cToken);

        result.Logs.ForEach(x =>
        {
            // Example: SourceRecordId 0 gives "". SourceRecordId 42 gives the title of the first
            // series whose records include id 42, or "" if no series does.
            x.SourceRecordSeriesName = x.SourceRecordId == 0
                ? ""
                : series.Find(s => s.TaskRecords.Any(c => c.Id == x.SourceRecordId))?.Title ?? "";
        });

        return result;
    }

    /// <summary>
    /// This overload does not call IgnoreQueryFilters, so global query filters apply and a
    /// filtered-out project raises NotFoundException here.
    /// </summary>
    public async Task<TaskRecorderProjectDetails> GetTaskRecorderProjectDetails(Guid projectId)
    {
        var project = await _db.TaskRecorderProjects
                          .Include(x => x.Logs.OrderBy(l => l.CreatedAt))
                          .ThenInclude(x => x.LogEvents.OrderBy(l => l.EventTime))
                          .Include(x => x.Logs).ThenInclude(x => x.Nodes).ThenInclude(x => x.Event)
                          .Include(x => x.Logs).ThenInclude(x => x.Recorders)
                          .Include(x => x.TaskRecordSeriesList).ThenInclude(x => x.Recorders)
                          .Include(x => x.Actions)
                          .AsSplitQuery()
                          .AsNoTracking()
                          .FirstOrDefaultAsync(x => x.Id == projectId)
                      ?? throw new NotFoundException(string.Format(_localizer["ProjectWithIdNotFound"], projectId));

        // Same hidden-item filtering as the other overload, applied before mapping so the details
        // never contain hidden entries.
        foreach (var log in project.Logs)
        {
            log.LogEvents = log.LogEvents.Where(e => !e.IsHidden).ToList();
            log.Nodes = log.Nodes
                .Where(n => ((TaskRecorderProjectLogEvent)n.Event) is not { IsHidden: true })
                .ToList();
        }

        var details = _mapper.Map<TaskRecorderProjectDetails>(project);

        // No cancellation token is passed, so this load cannot be cancelled by the caller.
        var seriesList = await _db.TaskRecordSeriesList.Include(x => x.TaskRecords).ToListAsync();

        foreach (var log in details.Logs)
        {
            // Zero means the log has no source record, so the lookup is skipped.
            if (log.SourceRecordId == 0)
            {
                log.SourceRecordSeriesName = "";
                continue;
            }

            // Find returns the first series in load order that contains a record with this id;
            // with no match the title falls back to "".
            var sourceSeries = seriesList.Find(s => s.TaskRecords.Any(r => r.Id == log.SourceRecordId));
            log.SourceRecordSeriesName = sourceSeries?.Title ?? "";
        }

        return details;
    }

    /// <summary>
    /// Returns the entity itself rather than a mapped view. It keeps project-level nodes and
    /// applies no hidden-item filtering.
    /// </summary>
    public async Task<TaskRecorderProject> GetProjectDetails(Guid projectId)
    {
        var project = await _db.TaskRecorderProjects.AsNoTracking()
            .IgnoreQueryFilters()
            .AsSplitQuery()
            .Include(x => x.Nodes)
            .ThenInclude(x => x.Event)
            .Include(x=> x.Logs).ThenInclude(x => x.Nodes)
            .Include(x => x.Logs)
            .ThenInclude(x => x.LogEvents.OrderBy(l=> l.EventTime))
            .Include(x => x.Logs.OrderBy(l=> l.CreatedAt))
            .Include(x=> x.Logs).ThenInclude(x => x.Nodes)
            .Include(x=> x.Logs).ThenInclude(x=> x.Recorders)
            .Include(x=> x.TaskRecordSeriesList).ThenInclude(x=> x.Recorders)
            .Include(x=> x.Actions)
            .FirstOrDefaultAsync(x => x.Id == projectId);

        // Raises a localized not-found error when no project has this id. The entity returned
        // below is untracked, so edits to it are not saved unless it is attached to a context.
        if (project == null)
            throw new NotFoundException(string.Format(_localizer["ProjectWithIdNotFound"], projectId));

        return project;
    }
}
