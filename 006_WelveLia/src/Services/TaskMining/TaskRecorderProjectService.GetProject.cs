/*
 * Builds the detail view of one task-recorder project for a given user. The project is loaded with
 * its logs, series, records, actions and recorders using split, untracked queries, hidden log
 * events and nodes are dropped, and the entity is mapped to the view model. Derived fields are
 * then filled in: each log's process title comes from the series of its source record, edit flags
 * come from access evaluation for each series and for the project, and the FTE estimate is applied
 * when one exists. Counts of recorders with data issues and a flag for pending or running log
 * markup complete the result.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Domain.TaskMining.Enums;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Extensions;
using WelveLia.ViewModels.TaskRecorder;

namespace WelveLia.Services.TaskMining;

public partial class TaskRecorderProjectService : ITaskRecorderProjectService
{
    public async Task<TaskRecorderProjectDetails> GetProject(Guid projectId, UserDto user, CancellationToken cToken)
    {
        // A project id with no match throws NotFoundException with a localized message. Because of
        // AsNoTracking, the filtering below only changes in-memory objects that the context does
        // not track.
        var project = await _db.TaskRecorderProjects
            .Include(x => x.Logs.OrderBy(l => l.CreatedAt))
            .ThenInclude(x => x.LogEvents.OrderBy(l => l.EventTime))
            .Include(x => x.Logs)
            .ThenInclude(x => x.Nodes).ThenInclude(x => x.Event)
            .Include(x => x.Logs)
            .ThenInclude(x => x.Recorders)
            .Include(x => x.TaskRecordSeriesList).ThenInclude(x => x.Recorders)
            .Include(x => x.TaskRecordSeriesList).ThenInclude(x => x.TaskRecords).ThenInclude(x => x.RecordMetadata)
            .Include(x => x.Actions)
            .Include(x => x.UniversalRecorders)
            .Include(x => x.UniversalRecorderProcesses)
            .Include(x => x.UniversalRecorderLogs)
            .AsSplitQuery().AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == projectId, cToken)
            ?? throw new NotFoundException(string.Format(_localizer["ProjectWithIdNotFound"], projectId));
        project.Logs.ForEach(x =>
        {
            x.LogEvents = x.LogEvents.Where(c => !c.IsHidden).ToList();
            // A node whose Event is null is kept, because the pattern `is not { IsHidden: true }`
            // is true for null.
            x.Nodes = x.Nodes.Where(c => (TaskRecorderProjectLogEvent)c.Event is not { IsHidden: true }).ToList();
        });

        var projectResult = _mapper.Map<TaskRecorderProjectDetails>(project);

        // A NaN or infinite fact value is replaced with 0, so the view never receives those
        // values.
        projectResult.PsuFact = (float.IsNaN(project.PsuFact) || float.IsInfinity(project.PsuFact)) ? 0 : project.PsuFact;
        projectResult.MarkedEventsCount = projectResult.Logs.Sum(x => x.MarkedEvents);

        projectResult.TaskRecordSeriesList.ForEach(x =>
        {
            x.PsuEstimate = Math.Round(x.PsuEstimate, 5);
            // Series markup counts as in progress while its job is either running or still
            // enqueued.
            x.UniversalRecordsMarkupInProgress = x.UniversalRecordsJobStatus is JobStatusType.IsRunning or JobStatusType.Enqueued;
        });
        // Distinct shortens the id list sent to the database. The indexer below throws
        // KeyNotFoundException for any log whose SourceRecordId matches no user task record.
        var sourceRecordIdsFromLog = projectResult.Logs.Select(l => l.SourceRecordId).Distinct().ToList();
        var recordIdSeriesTitlePairs = await _db.UserTaskRecords
            .Include(t => t.RecordSeries)
            .Where(t => sourceRecordIdsFromLog.Contains(t.Id))
            .Select(t => new
            {
                t.Id,
                t.RecordSeries.Title
            })
            .ToDictionaryAsync(p => p.Id, p => p.Title);

        projectResult.Logs.ForEach(x =>
        {
            x.ProcessTitle = recordIdSeriesTitlePairs[x.SourceRecordId];
        });

        // This call returns the ids of the series the user may edit, and it runs with
        // CancellationToken.None, so cToken does not cancel it.
        var availableRecorders = await _accessEvaluation.FilterEditableResources<int>(user,
            AccessRuleResourceType.TaskRecordSeries,
            projectResult.TaskRecordSeriesList.Select(x => x.Id.ToString()), false, CancellationToken.None);

        foreach (var taskSeries in projectResult.TaskRecordSeriesList)
        {
            taskSeries.IsAllowToEdit = availableRecorders.Contains(taskSeries.Id);
        }

        var isAllowToEdit = await _accessEvaluation.IsResourceAccessible(user, AccessRuleResourceType.TaskRecorderProject, AccessRole.Editor, projectResult.Id.ToString(), cToken);

        projectResult.IsAllowToEdit = isAllowToEdit;

        // When no estimate is found, PsuEstimate keeps its mapped value. Otherwise it is rounded
        // to five places, so 0.1234567 becomes 0.12346.
        var taskRecorderProjectEstimate = await _fteProjectProvider.GetFteProcessEstimate(projectId);

        if (taskRecorderProjectEstimate is not null)
        {
            projectResult.PsuEstimate = Math.Round(taskRecorderProjectEstimate.Fte, 5);
            projectResult.AutomationComplexity = taskRecorderProjectEstimate.AutomationComplexity;
        }

        var countWithDataIssues = projectResult.UniversalRecorders.Count(r => r.HasDataIssues);
        projectResult.HasDataIssues = countWithDataIssues > 0;
        projectResult.CountRecordersWithDataIssues = countWithDataIssues;
        // This flag is read from the loaded entity's logs, not from the mapped result.
        projectResult.UniversalLogsMarkupInProgress = project
            .UniversalRecorderLogs.Any(c => c.Status is LogMarkupStatus.Pending or LogMarkupStatus.InProgress);
        return projectResult;
    }
}
