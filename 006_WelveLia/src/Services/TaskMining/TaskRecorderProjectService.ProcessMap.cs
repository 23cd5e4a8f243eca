/*
 * Builds the process-map node list for a task recorder project: maps linked to the project are
 * flagged exported, and the map whose id equals the project's SourceProjectId, if one exists, is
 * appended unexported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.ViewModels.TaskRecorder;

namespace WelveLia.Services.TaskMining;

public partial class TaskRecorderProjectService : ITaskRecorderProjectService
{
    public async Task<List<ProjectProcessMapNodeViewModel>> GetProjectProcessMap(Guid projectId, CancellationToken cToken)
    {
        // Maps are filtered in the database and projected straight into view models, so every
        // linked map is flagged exported.
        var projectMaps = await _dbContext.Maps
                                   .Include(m => m.TaskRecorderProjects)
                                   .Where(m => m.TaskRecorderProjects.Any(p => p.Id == projectId))
                                   .Select(n => new ProjectProcessMapNodeViewModel
                                   {
                                       Id         = n.Id,
                                       Text       = n.Title,
                                       IsExported = true
                                   }).ToListAsync(cToken);

        var project = await _dbContext.TaskRecorderProjects.FirstOrDefaultAsync(p => p.Id == projectId, cToken);

        // A missing project, or one without a source id, returns only the linked maps, which may
        // be an empty list.
        if (project?.SourceProjectId is null)
            return projectMaps;

        // The source project id is matched against map ids, not project ids.
        var sourceMap = await _dbContext.Maps.FirstOrDefaultAsync(m => m.Id == project.SourceProjectId, cToken);

        // If no map has that id, nothing is added; a source map that is also linked to the project
        // appears twice, once exported and once not.
        if (sourceMap is not null)
            projectMaps.Add(new ProjectProcessMapNodeViewModel
            {
                Id         = sourceMap.Id,
                Text       = sourceMap.Title,
                IsExported = false
            });

        return projectMaps;
    }
}
