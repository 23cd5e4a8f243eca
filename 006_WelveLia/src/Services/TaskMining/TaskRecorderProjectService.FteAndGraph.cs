/*
 * Computes FTE precalculation figures for a task recorder project, builds its process graph, and
 * updates the project's dashboard URL and action catalog link. The graph method loads the
 * project's recorder processes once, then loads logs shaped for the requested view type and hands
 * both to a matching builder. For listings, GetAccessedTaskRecorderProjects produces the map of
 * project id to edit permission that MapProjectsToDetails walks. MapProjectsToDetails may first
 * call FilterHiddenProjectItems, which strips hidden events from the passed entities themselves,
 * before mapping each one.
 */
using Mapster;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Entities.ProcessGraph;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Infrastructure.Clickhouse.Repositories;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.TaskMining;
using WelveLia.Services.TaskMining.GraphBuilders;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Shared.Enums;
using WelveLia.ViewModels.TaskRecorder;
using System.Text.RegularExpressions;

namespace WelveLia.Services.TaskMining;

public partial class TaskRecorderProjectService : ITaskRecorderProjectService
{
    public async Task<FtePrecalculations> GetFteProjectPrecalculations(Guid projectId)
    {
        var project = await GetProjectDetails(projectId);

        // The early return also keeps the Average calls below from running on an empty sequence,
        // which throws for the non-nullable task counts.
        if (project.Logs.Count == 0)
        {
            return new FtePrecalculations();
        }
        
        // Average number of task nodes per log; logs with 3 and 5 task nodes give 4.
        var stepsCount = project.Logs.Average(x => x.Nodes.Count(c => c.NodeType == LogNodeType.Task));
        // Task nodes without a cost are left out of each log's sum, and the null-coalescing turns
        // a null average into zero.
        var durationWithSysWait = project.Logs.Average(x => x.Nodes.Where(c => c.NodeType == LogNodeType.Task && c.SecondsCost != null).Sum(c => c.SecondsCost)) ?? 0;

        var businessSystems = await _projectLogService.GetXpathNamesFromLogs(project.Logs);
        
        var notationElements = (await _databaseContext.NotationElements
            .AsNoTracking()
            .ToListAsync())
            .AsReadOnly();

        // Each id is found by a fixed element name; a name not present in the table leaves that id
        // null.
        var notationElementIds = new NotationElementIds
        {
            SuperProcessElementId = notationElements.FirstOrDefault(x => x.Name == "superProcess")?.Id,
            StartElementId = notationElements.FirstOrDefault(x => x.Name == "start_event_none")?.Id,
            EndElementId = notationElements.FirstOrDefault(x => x.Name == "end_event_none")?.Id,
            TaskElementId = notationElements.FirstOrDefault(x => x.Name == "task")?.Id,
            IfElementId = notationElements.FirstOrDefault(x => x.Name == "gateway_xor")?.Id
        };

        // Threshold 1 with heatmap off builds the map used only to count its gateways.
        var model = MapCompilationService.GenerateAlgorithmicMap(project,
            new TaskRecorderProjectExportParametersModel
            {
                AlgorithmicThreshold = 1,
                ApplyHeatmap = false,
                DisableConnections = false,
                ProjectId = projectId
            }, notationElementIds, null);

        // Conditions are counted only among the map's direct children whose element is the XOR
        // gateway.
        var conditionsCount = model.Children.Count (x => x.NotationElementId == notationElementIds.IfElementId);
        
        return new FtePrecalculations
        {
            StepsCount = stepsCount,
            ConditionsCount = conditionsCount,
            DurationWithSysWait = durationWithSysWait,
            BusinessSystems = businessSystems
        };
    }

    private static int GetMaskMatchingPercentage(List<string> masksForMatch, List<string> masksForMatch2)
    {
        // Share of the first list's entries that match at least one entry of the second list,
        // which is used as regex patterns; the int cast truncates, so 2 matches out of 3 give 66.
        var precent = (int) ((double) masksForMatch.Where((x, index) => masksForMatch2.Any(c => Regex.IsMatch(x,c))).Count() / masksForMatch.Count * 100d);
        return precent;
    }

    public async Task<ProcessGraph> GetProjectProcessGraph(Guid projectId, ProcessGraphRequest request,
        CancellationToken cToken)
    {
        // Recorder processes linked to the project are loaded for both view types and passed to
        // whichever builder is chosen.
        var foundedProcesses = await _databaseContext.UniversalRecorderProcesses
            .AsNoTracking()
            .Include(p => p.ProcessActions)
            .Where(p => p.TaskRecorderProjectId.HasValue && p.TaskRecorderProjectId == projectId)
            .ToListAsync(cToken);

        IProcessGraphBuilder builder;
        
        switch (request.ViewType)
        {
            case ProcessGraphViewType.Actions:
                var actions = await GetTestCaseTasksListWithCoverageAsync(projectId, null, cToken);

                // Only actions whose log coverage is strictly above the threshold survive; an
                // action exactly at the threshold is dropped.
                var filteredActions = actions.Where(x => x.LogCoverage > request.ThresholdActions).ToList();
                var filteredActionIds = filteredActions.Select(a => a.Id).ToList();

                // Logs in the excluded list are skipped, and each log's nodes are limited to those
                // pointing at a surviving action. Nodes are included twice so both Action and
                // ActionTemplate get loaded, and split queries keep the two includes from
                // multiplying rows.
                var logs = await _databaseContext.TaskRecorderProjectLogs.AsSplitQuery()
                    .Where(l => l.TaskRecordProjectId == projectId && !request.ExcludedLogIds.Contains(l.Id))
                    .Include(l => l.Nodes.Where(n => n.ActionId.HasValue && filteredActionIds.Contains(n.ActionId.Value)))
                    .ThenInclude(n => n.Action)
                    .Include(l => l.Nodes.Where(n => n.ActionId.HasValue && filteredActionIds.Contains(n.ActionId.Value)))
                    .ThenInclude(n => n.ActionTemplate)
                    .ToListAsync(cToken);

                builder = new ActionsProcessGraphBuilder(logs, foundedProcesses, filteredActions, _localizer);
                break;
            case ProcessGraphViewType.Events:
                var logsEvents = await _databaseContext.TaskRecorderProjectLogs
                    .AsSplitQuery()
                    .Where(l => l.TaskRecordProjectId == projectId && !request.ExcludedLogIds.Contains(l.Id))
                    .Include(l => l.LogEvents)
                    .ToListAsync(cToken);

                // The events view gets whole logs with their events, plus the event rating and the
                // Graylog repository for the builder to use.
                builder = new EventsProcessGraphBuilder(logsEvents, foundedProcesses, request.EventRating, _localizer, _grayLogRepository);
                break;
            default:
                // Any other view type yields an empty graph without building anything.
                return new ProcessGraph();
        }

        var processGraph = await builder.BuildAsync(cToken);
            
        return processGraph;
    }

    public async Task UpdateProjectDashboardUrl(UpdateTaskRecorderProjectDashboardUrl projectRequest,
        CancellationToken cToken)
    {
        // The entity is tracked, so the assignment below is written by SaveChangesAsync.
        var project = await _databaseContext.TaskRecorderProjects.FirstOrDefaultAsync(p => p.Id == projectRequest.Id, cToken) ??
                      throw new NotFoundException(string.Format(_localizer["ProjectWithIdNotFound"],projectRequest.Id));

        project.DashboardSourceUrl = projectRequest.DashboardSourceUrl;

        await _databaseContext.SaveChangesAsync(cToken);
    }

    private async Task<Dictionary<Guid, bool>> GetAccessedTaskRecorderProjects(UserDto user, IEnumerable<TaskRecorderProject> projects, CancellationToken cToken)
    {
        var accessedProjects = await _accessEvaluationService.FilterReadableResourcesWithUpdateOperation<Guid>(
            user,
            AccessRuleResourceType.TaskRecorderProject,
            projects.Select(x => x.Id.ToString()),
            false,
            cToken);

        return accessedProjects;
    }
    
    private IEnumerable<TaskRecorderProjectDetails> MapProjectsToDetails(IEnumerable<TaskRecorderProject> projects, Dictionary<Guid, bool> accessedProjects, bool filterHiddenItems = true)
    {
        var result = new List<TaskRecorderProjectDetails>();

        // Only projects present in the access map are returned, in the map's order; map ids with
        // no matching project are skipped.
        foreach (var (resourceId, isAllowToEdit) in accessedProjects)
        {
            var project = projects.FirstOrDefault(x => x.Id == resourceId);

            if (project != null)
            {
                if (filterHiddenItems)
                {
                    // Filtering changes the entity's own logs, so callers holding these projects
                    // see the hidden items removed too.
                    FilterHiddenProjectItems(project);
                }

                var details = _mapper.Map<TaskRecorderProjectDetails>(project);

                // Logs are cleared on each details object, so project listings carry no log data.
                details.Logs = null;

                details.IsAllowToEdit = isAllowToEdit;

                // A NaN or infinite PsuFact from mapping is reported as 0.
                if (float.IsNaN(details.PsuFact) || float.IsInfinity(details.PsuFact))
                {
                    details.PsuFact = 0;
                }

                result.Add(details);
            }
        }

        return result;
    }

    private static void FilterHiddenProjectItems(TaskRecorderProject project)
    {
        project.Logs.ForEach(log =>
        {
            log.LogEvents = log.LogEvents.Where(e => !e.IsHidden).ToList();
            // Nodes with no linked event are kept; only nodes whose event is marked hidden are
            // removed.
            log.Nodes = log.Nodes.Where(n => n.Event is not { IsHidden: true }).ToList();
        });
    }
    
    public async Task LinkActionCatalogAsync(Guid projectId, LinkCatalogToProjectDto dto, CancellationToken cToken = default)
    {
        var project = await _databaseContext.TaskRecorderProjects
            .FirstOrDefaultAsync(p => p.Id == projectId, cToken);

        if (project is null)
            throw new NotFoundException(string.Format(_localizer["ProjectWithIdNotFound"], projectId));
        // The catalog is checked only when one is given, and the field id must belong to that
        // catalog.
        if (dto.CatalogId is not null)
        {
            var exists = await _databaseContext.DataSets
            .AnyAsync(c => c.Id == dto.CatalogId.Value && c.Fields.Any(f => f.Id == dto.FieldId), cToken);
            if (!exists) throw new NotFoundException(_localizer["CatalogNotFound"]);
        }
        // Both values are written together, so a null catalog id unlinks the catalog while the
        // field id is still set to whatever the request carried.
        project.ActionCatalogId = dto.CatalogId; project.ActionCatalogFieldId = dto.FieldId;
        await _databaseContext.SaveChangesAsync(cToken);
    }
}
