/*
 * Builds a summary for each task recorder project that the given user may read. One database query
 * loads every project with its recorder names, series titles and counts of logs, events, actions
 * and typed nodes, newest first. The project ids go to the resource control service, which returns
 * readable ids with an edit flag. Each returned id is matched back to its loaded row, and log
 * coverage, status and the view model are derived from it.
 */
using Mapster;
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Shared.Enums;
using WelveLia.ViewModels.TaskRecorder;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.Services.TaskMining
{
    public partial class TaskRecorderProjectService : ITaskRecorderProjectService
    {
        public async Task<IEnumerable<TaskRecorderProjectDetails>> GetProjectsAsync(
            Services.Interfaces.Core.Identity.Users.UserDto user,
            CancellationToken cToken = default)
        {
            // Global query filters are bypassed, so rows they would hide are loaded too. All
            // counts are computed in the database in this single round trip.
            var fullList = await _dbContext.TaskRecorderProjects
                .AsNoTracking()
                .IgnoreQueryFilters()
                .Select(p => new 
                { 
                    Project = p,
                    Recorders = p.UniversalRecorders.Select(x => new { x.GuidIdentifier, x.Name }),
                    SeriesList = p.TaskRecordSeriesList.Select(x => new { x.Title }),
                    LogsCount = p.Logs.Count,
                    EventsCount = p.Logs.Sum(x => x.LogEvents.Count),
                    TasksInstancesCount = p.Actions.Count,
                    TasksCount = p.Logs
                        .SelectMany(l => l.Nodes)
                        .Count(n => (int)n.NodeType == 20),
                    RecordNodesCount = p.Logs
                        .SelectMany(l => l.Nodes)
                        .Count(n => (int)n.NodeType == 10),
                    HasDataIssues = p.UniversalRecorders.Any(t => t.HasDataIssues)
                })
                .OrderByDescending(x => x.Project.CreatedOn)
                .ToListAsync(cToken);

            // The access service takes ids as strings, so the Guid ids are converted here.
            var allIds = fullList.Select(x => x.Project.Id.ToString()); 

            var rights = await _resourceControlService
                .FilterReadableResourcesWithUpdateOperation<Guid>(
                 user, 
                 AccessRuleResourceType.TaskRecorderProject, 
                 allIds,
                 false,
                 cToken);

            var result = new List<TaskRecorderProjectDetails>();

            // Results follow the order of the returned rights, and projects the user cannot read
            // are left out.
            foreach (var (resourceId, isAllowToEdit) in rights)
            {
                // This is a linear scan per right. An id with no loaded row is skipped.
                var ctx = fullList.FirstOrDefault(x => x.Project.Id == resourceId);

                if (ctx == null) continue;

                var project = ctx.Project;

                // Coverage is the share of events not matched by type-10 nodes, as a percentage to
                // two decimals. For example, 200 events and 30 such nodes give 170 / 200 * 100 =
                // 85. A project with no events gets 0 rather than dividing by zero.
                double coverage = ctx.EventsCount == 0 
                    ? 0 
                    : Math.Round((double)(ctx.EventsCount - ctx.RecordNodesCount) / ctx.EventsCount * 100, 2);

                // The checks run in order, so archived wins over every other status. For example,
                // 85% coverage with logs present gives "inProgress".
                string status;
                if (project.IsArchived) status = "archived";
                else if (ctx.LogsCount == 0) status = "created";
                else if (coverage >= 90) status = "completed";
                else status = "inProgress";

                // PsuFact values that are NaN or infinite are reported as 0.
                var item = new TaskRecorderProjectDetails
                {
                    Id = project.Id,
                    Name = project.Name,
                    CreatedAt = project.CreatedOn,
                    PsuFact = float.IsNaN(project.PsuFact) || float.IsInfinity(project.PsuFact) 
                        ? 0 
                        : project.PsuFact,
                    IsAllowToEdit = isAllowToEdit,
                    LogsCount = ctx.LogsCount,
                    EventsCount = ctx.EventsCount,
                    TasksInstancesCount = ctx.TasksInstancesCount,
                    TasksCount = ctx.TasksCount,
                    LogCoverage = coverage,
                    Status = status,
                    HasDataIssues = ctx.HasDataIssues,
                    UniversalRecorders = ctx.Recorders.Select(x => new TaskRecorderViewModel 
                    { 
                        GuidIdentifier = x.GuidIdentifier, 
                        Name = x.Name 
                    }).ToList(),
                    TaskRecordSeriesList = ctx.SeriesList.Select(x => new TaskRecordSeriesViewModel 
                    { 
                        Title = x.Title 
                    }).ToList(),
                };
                result.Add(item);
            }
            return result;
        }
    }
}
