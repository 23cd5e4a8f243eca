/*
 * Builds a test case's task list, adding log statistics and a log coverage percentage to each
 * action, then sorting by coverage. Actions with their templates and events are loaded untracked
 * and mapped to view models. Three aggregate queries then produce per-action node counts and
 * seconds, the project's total log event count, and per-template node counts. The loop joins these
 * dictionaries to each view model by id and, when masks are given, scores the action's templates
 * against them.
 */
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelveLia.Domain;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Shared;
using WelveLia.Services.TaskMining;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.ViewModels.TaskRecorder;
using Mapster;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Extensions.Options;
using Microsoft.EntityFrameworkCore;

namespace WelveLia.Services.TaskMining
{
    public partial class TaskRecorderProjectService : ITaskRecorderProjectService
    {
        /// <summary>
        /// Получение списка задач тест кейса с расчетом охвата логов - в виде списка 
        /// </summary>
        /// <param name="projectId"></param>
        /// <param name="masksForMatch"></param>
        /// <param name="cToken"></param>
        /// <returns></returns>
        public async Task<List<TaskRecorderProjectActionViewModel>> GetTestCaseTasksListWithCoverageAsync(
            Guid projectId,
            List<string> masksForMatch,
            CancellationToken cToken)
        {
            // Templates and their Events are included because the loop later reads each template's
            // Events.Count and calls GetMatchPercent on it.
            var actions = await context.TaskRecorderProjectActions
                .Where(x => x.ProjectId == projectId)
                .Include(x => x.Templates)
                .ThenInclude(x => x.Events)
                .AsNoTracking()
                .ToListAsync(cToken);

            // The entity list is kept next to the mapped list because the loop looks each entity
            // up by Id to reach its templates.
            var taskActions = _mapper.Map<List<TaskRecorderProjectActionViewModel>>(actions);

            // 1. Статистика из логов: (количество, суммарное время) по ActionId
            var logsByAction = await context.TaskRecorderProjectLogs
                .Where(x => x.TaskRecordProjectId == projectId)
                .SelectMany(x => x.Nodes.Where(n => n.ActionId.HasValue))
                .GroupBy(a => a.ActionId.Value)
                .Select(g => new
                {
                    ActionId = g.Key,
                    TotalCount = g.Count(),
                    TotalSeconds = g.Sum(x => x.SecondsCost ?? 0)
                })
                .ToDictionaryAsync(x => x.ActionId, x => new { x.TotalCount, x.TotalSeconds }, cancellationToken: cToken);

            // Общее количество событий логов проекта
            var totalLogEvents = await context.TaskRecorderProjectLogEvents
                .Join(context.TaskRecorderProjectLogs,
                    e => e.SourceLogId,
                    l => l.Id,
                    (e, l) => new { e, l })
                .Where(x => x.l.TaskRecordProjectId == projectId)
                .CountAsync(cToken);

            // 2. Одним запросом: количество узлов логов по ActionTemplateId (без загрузки всех логов)
            var templateLogCoverage = await context.TaskRecorderProjectLogs
                .Where(x => x.TaskRecordProjectId == projectId)
                .SelectMany(x => x.Nodes.Where(n => n.ActionTemplateId.HasValue))
                .GroupBy(x => x.ActionTemplateId.Value)
                .Select(g => new
                {
                    ActionTemplateId = g.Key,
                    NodeCount = g.Count()
                })
                .ToDictionaryAsync(x => x.ActionTemplateId, x => x.NodeCount, cancellationToken: cToken);

            foreach (var taskAction in taskActions)
            {
                // An action with no log nodes keeps the TotalCount and AverageTimeSeconds that
                // mapping gave it.
                if (logsByAction.TryGetValue(taskAction.Id, out var stats))
                {
                    taskAction.TotalCount = stats.TotalCount;
                    // TotalCount is the size of a non-empty group, so the divisor is at least 1;
                    // for example 3 nodes totalling 10 seconds average 10 / 3.
                    taskAction.AverageTimeSeconds = Convert.ToInt32(stats.TotalSeconds / stats.TotalCount);
                }

                // Охват: количество узлов в логах по шаблонам × количество событий в шаблоне
                var first = actions.First(x => x.Id == taskAction.Id);
                // Example: one template with 4 log nodes and 3 events adds 12, and a template with
                // no log nodes adds nothing.
                var possibleEventMatches = 0;

                foreach (var template in first.Templates)
                {
                    if (templateLogCoverage.TryGetValue(template.Id, out var logCount))
                    {
                        possibleEventMatches += logCount * template.Events.Count;
                    }
                }

                // The result is a percentage of all the project's log events rounded to two
                // places, so 12 matches over 300 events give 4. Nothing caps it at 100. A project
                // with no log events gets 0 instead of dividing by zero.
                taskAction.LogCoverage = totalLogEvents > 0
                    ? Math.Round(((double)possibleEventMatches * 100) / totalLogEvents, 2)
                    : 0; 

                if (masksForMatch != null)
                {
                    // Prepend(0) gives an action with no templates a score of 0 rather than
                    // calling Max on an empty sequence. When masks are null, MatchPercentage keeps
                    // its mapped value.
                    var matchPercentage = first.Templates.Select(x => x.GetMatchPercent(masksForMatch)).Prepend(0).Max();
                    taskAction.MatchPercentage = matchPercentage;
                }
            }

            // Highest coverage comes first.
            return taskActions.OrderByDescending(x => x.LogCoverage).ToList();
        }
    }
}
