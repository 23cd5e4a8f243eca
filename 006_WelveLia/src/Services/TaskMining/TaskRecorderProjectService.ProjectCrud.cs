/*
 * Handles create, copy, update, archive, restore and delete for task recorder projects, plus
 * queries for the series, logs and actions that belong to them, all through the shared EF Core
 * context, the mapper and the string localizer. A project counts as linked to a map in two ways:
 * its SourceProjectId equals the map id, or it is in that map's TaskRecorderProjects collection.
 * Several methods use both rules together. Some writes go through tracked entities and
 * SaveChangesAsync, while deletes run ExecuteDeleteAsync directly in the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.ViewModels.TaskRecorder;
using Microsoft.Extensions.Localization;

namespace WelveLia.Services.TaskMining;

public partial class TaskRecorderProjectService : ITaskRecorderProjectService
{
    /// <summary>
    /// Maps the request to a new entity and saves it. When SourceProjectId is set, the source
    /// project is loaded first, and FirstAsync throws if no project has that id. Its name goes into
    /// the pagination constraint attached to the new project. Without a source id, the constraint
    /// built here is not attached, and the entity keeps whatever the mapper set.
    /// </summary>
    public async Task<Guid> AddTaskRecorderProjectAsync(
        CreateTaskRecorderProjectRequest projectRequest,
        CancellationToken cToken)
    {
        var uniqueNameConstraint = PaginationConstraint.BaseConstraint(projectRequest.PaginationConstraintRequest);

        var result = _mapper.Map<TaskRecorderProject>(projectRequest);

        TaskRecorderProject taskRecorderProject;

        if (projectRequest.SourceProjectId != null)
        {
            taskRecorderProject = await _context.TaskRecorderProjects
                    .Where(wpp => wpp.Id == projectRequest.SourceProjectId)
                   .FirstAsync();
            
            uniqueNameConstraint.Name = taskRecorderProject.Name;
            result.PaginationConstraint = uniqueNameConstraint;

            _context.TaskRecorderProjects.Add(result);

        }
        else
        {
            _context.TaskRecorderProjects.Add(result);
        }

        await _context.SaveChangesAsync(cToken);

        return result.Id;
    }

    /// <summary>
    /// Returns true when no stored project has the trimmed name; for example, " Alpha " is checked
    /// as "Alpha". The stored names themselves are compared as they are, without trimming. Passing
    /// excludeProjectId lets a rename check skip the project being edited. A null projectName
    /// throws on Trim.
    /// </summary>
    public async Task<bool> IsProjectNameUniqueAsync(string projectName, Guid? excludeProjectId = null, CancellationToken cToken = default)
    {
        var trimmedName = projectName.Trim();
        var query = _context.TaskRecorderProjects
            .Where(p => p.Name == trimmedName);
        
        if (excludeProjectId.HasValue)
        {
            query = query.Where(p => p.Id != excludeProjectId.Value);
        }
        
        return !await query.AnyAsync(cToken);
    }

    /// <summary>
    /// Builds a new project from a required source project; FirstAsync throws if FromProjectId
    /// matches nothing. The copy takes the source's name into its pagination constraint and points
    /// at the source's series list. It gets a fresh ProcessSearchSettings instead of sharing the
    /// source's settings.
    /// </summary>
    public async Task<Guid> CopyTaskRecorderProjectAsync(
        CreateOfCopyTaskRecorderProjectRequest projectRequest,
        CancellationToken cToken)
    {
        var uniqueNameConstraint = PaginationConstraint.BaseConstraint(projectRequest.PaginationConstraintRequest);

        var result = _mapper.Map<TaskRecorderProject>(projectRequest);

        var sourceProject = await _context.TaskRecorderProjects
                .Where(wpp => wpp.Id == projectRequest.FromProjectId)
               .FirstAsync();
        uniqueNameConstraint.Name = sourceProject.Name;
        result.PaginationConstraint = uniqueNameConstraint;
        result.TaskRecordSeriesList = sourceProject.TaskRecordSeriesList;
        result.SearchSettings = new ProcessSearchSettings();
        _context.TaskRecorderProjects.Add(result);

        await _context.SaveChangesAsync(cToken);

        return result.Id;
    }

    /// <summary>
    /// Проекты, связанные с картой с id = mapId
    /// </summary>
    public async Task<List<TaskRecorderProjectDetails>> GetProjectsByMapId(Guid mapId, CancellationToken cToken)
    {
        // Step one collects the ids of projects attached through the map's navigation collection.
        // They are held in memory so the second query can test membership in them.
        var linkedProjectIds = await _context.Maps
            .AsNoTracking()
            .Where(m => m.Id == mapId)
            .SelectMany(m => m.TaskRecorderProjects)
            .Select(p => p.Id)
            .ToListAsync(cToken);

        // Picks projects linked either way, so a project matching both rules still appears only
        // once. The result is empty when the map has no attached projects and no project names it
        // as its source.
        var projects = await _context.TaskRecorderProjects
            .Where(x => x.SourceProjectId == mapId || linkedProjectIds.Contains(x.Id))
            .ToListAsync(cToken);

        return _mapper.Map<List<TaskRecorderProjectDetails>>(projects);
    }

    /// <summary>
    /// Returns null when the map does not exist or has no attached projects. Because of
    /// AsNoTracking, changes made to the returned entity are not picked up by a later
    /// SaveChangesAsync on this context.
    /// </summary>
    public async Task<TaskRecorderProject> GetFirstProjectByMapId(Guid mapId, CancellationToken cToken)
    {
        var projects = await _context.Maps
            .AsNoTracking()
            .Where(m => m.Id == mapId)
            .SelectMany(m => m.TaskRecorderProjects)
            .FirstOrDefaultAsync(cToken);

        return projects;
    }

    public async Task<int> GetProjectActionsCount(Guid projectId, CancellationToken cToken)
    {
        var result = await _context.TaskRecorderProjectActions
            .CountAsync(a => a.ProjectId == projectId, cToken);
        return result;
    }

    /// <summary>
    /// Replaces a project's name and pagination constraint and clears its series list, then pushes
    /// the new name to every linked project. Throws NotFoundException when the id is unknown.
    /// </summary>
    public async Task<TaskRecorderProject> UpdateTaskRecordProject(CreateTaskRecorderProjectRequest projectRequest, CancellationToken cToken)
    {
        var uniqueNameConstraint = PaginationConstraint.BaseConstraint(projectRequest.PaginationConstraintRequest);

        // The series are included so that replacing the list further down lets the change tracker
        // see every existing link as removed.
        var tasksForDelete = await _context.TaskRecorderProjects
            .Include(p => p.TaskRecordSeriesList)
            .FirstOrDefaultAsync(proj => proj.Id == projectRequest.Id);

        // The project id is used here as a map id when collecting map-attached projects.
        var linkedProjectIds = await _context.Maps
            .Where(m => m.Id == projectRequest.Id)
            .SelectMany(m => m.TaskRecorderProjects)
            .Select(p => p.Id)
            .ToListAsync(cToken);

        if (tasksForDelete == null)
        {
            throw new NotFoundException(
                string.Format(_stringLocalizer["ProjectWithIdNotFound"]!, projectRequest.Id));
        }

        var project = _mapper.Map<TaskRecorderProject>(projectRequest);


        // This finds the same row as the earlier lookup, and the context's identity resolution
        // returns the already tracked instance.
        var existingTaskRecorderProject = await _context.TaskRecorderProjects
            .FirstOrDefaultAsync(task => task.Id == projectRequest.Id, cToken);

        if (existingTaskRecorderProject is not null)
        {
            existingTaskRecorderProject.PaginationConstraint = uniqueNameConstraint;
            existingTaskRecorderProject.Name = project.Name;
            existingTaskRecorderProject.TaskRecordSeriesList = new List<TaskRecordSeries>(0);
            project = existingTaskRecorderProject;
            // The first save commits the project's own changes before the linked projects are
            // renamed. If the second save fails, this first one stays in effect.
            await _context.SaveChangesAsync(cToken);
        }

        // Renames projects linked by either rule, using the request name as it is, without
        // trimming.
        var projectsToUpdate = await _context.TaskRecorderProjects
            .Where(p => p.SourceProjectId == projectRequest.Id 
                    || linkedProjectIds.Contains(p.Id))
            .ToListAsync();
        foreach (var linkedProject in projectsToUpdate)
        {
            linkedProject.Name = projectRequest.Name;
        }
        await _context.SaveChangesAsync(cToken);
        return project;
    }

    /// <summary>
    /// Attaches an existing series to a project and returns the mapped project. If the series id is
    /// unknown, nothing is saved and the project is returned unchanged.
    /// </summary>
    public async Task<TaskRecorderProjectDetails> ImportTaskRecordSeriesToProject(Guid projectId, int seriesId)
    {
        var projectForUpdate = await _context.TaskRecorderProjects
            .Include(p => p.TaskRecordSeriesList).ThenInclude(s => s.Recorders)
            .FirstOrDefaultAsync(proj => proj.Id == projectId)
            ?? throw new NotFoundException(string.Format(_stringLocalizer["ProjectWithIdNotFound"]!, projectId));

        var taskForAdd = await _context.TaskRecordSeriesList.Include(s => s.Recorders)
            .FirstOrDefaultAsync(task => task.Id == seriesId);

        projectForUpdate.TaskRecordSeriesList ??= new List<TaskRecordSeries>(0);

        // The series loaded here and any copy already in the included list are the same tracked
        // instance, so Contains detects a series that is already attached and prevents a duplicate
        // link.
        if (taskForAdd != null && !projectForUpdate.TaskRecordSeriesList.Contains(taskForAdd))
        {
            projectForUpdate.TaskRecordSeriesList.Add(taskForAdd);
            await _context.SaveChangesAsync();
        }

        return _mapper.Map<TaskRecorderProjectDetails>(projectForUpdate);
    }

    public async Task ArchiveTaskRecordProject(Guid id)
    {
        var p = await _context.TaskRecorderProjects.FirstOrDefaultAsync(x => x.Id == id)
                ?? throw new NotFoundException(string.Format(_stringLocalizer["ProjectWithIdNotFound"]!, id));

        p.IsArchived = true;
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// IgnoreQueryFilters bypasses any global filters on projects, so a row those filters would
    /// hide can still be found and restored.
    /// </summary>
    public async Task RestoreArchivedTaskRecordProject(Guid id)
    {
        var p = await _context.TaskRecorderProjects.IgnoreQueryFilters()
                    .FirstOrDefaultAsync(x => x.Id == id)
                ?? throw new NotFoundException(string.Format(_stringLocalizer["ProjectWithIdNotFound"]!, id));

        p.IsArchived = false;
        await _context.SaveChangesAsync();
    }

    public async Task DeleteTaskRecordProject(Guid id)
    {
        // Runs immediately as a single SQL delete without loading the row. An unknown id removes
        // nothing and does not throw, and entities already tracked by the context are not updated.
        await _context.TaskRecorderProjects
            .Where(p => p.Id == id)
            .ExecuteDeleteAsync();
    }
    
    public async Task<List<string>> GetProjectLogProcessNames(Guid projectId, CancellationToken cToken = default)
    {
        // Получаем уникальные названия систем из событий логов проекта
        var processNames = await _context.TaskRecorderProjectLogs
            .Where(l => l.TaskRecordProjectId == projectId)
            .SelectMany(l => l.LogEvents)
            .Where(e => !string.IsNullOrEmpty(e.ProcessName))
            .Select(e => e.ProcessName)
            .Distinct()
            .ToListAsync(cToken);
        
        // Извлекаем базовое название системы (до символа '/')
        return processNames
            .Select(name => name.Split('/')[0])
            .Distinct()
            .OrderBy(name => name)
            .ToList();
    }


    /// <summary>
    /// Unlike GetProjectLogProcessNames, this method keeps only events with a MarkedEventNodeId. It
    /// returns full process names without splitting them, in no guaranteed order.
    /// </summary>
    public async Task<List<string>> GetProjectSystems(Guid projectId)
    {
        var systems = await _context.TaskRecorderProjects
            .Where(p => p.Id == projectId)
            .SelectMany(p => p.Logs)
            .SelectMany(l => l.LogEvents)
            .Where(e => e.MarkedEventNodeId != null && !string.IsNullOrEmpty(e.ProcessName))
            .Select(e => e.ProcessName)
            .Distinct()
            .ToListAsync();

        return systems;
    }

    /// <summary>
    /// Возвращает список размеченных действий в логе, которые не попадают под маски
    /// </summary>
    /// <param name="projectId">ИД проекта</param>
    /// <param name="masksForMatch">Список масок</param>
    /// <param name="cToken">Отменитель</param>
    public async Task<List<TaskRecorderProjectActionViewModel>> GetProjectActions(
        Guid projectId,
        List<string> masksForMatch = null,
        CancellationToken cToken = default)
    {
        // Keeps only HumanTask actions and drops any action whose ProcessName contains a mask as a
        // substring; for example, the mask "Excel" drops "Excel/Book1". A null or empty mask list
        // means no filtering.
        var actions = await _context.TaskRecorderProjectActions
            .Include(a => a.Templates).ThenInclude(t => t.Events)
            .Where(a => a.ProjectId == projectId
                && a.ActionType == ProjectActionType.HumanTask
                && (masksForMatch == null || masksForMatch.Count <= 0 || !masksForMatch.Any(mask => a.ProcessName.Contains(mask))))
            .ToListAsync(cToken);

        return _mapper.Map<List<TaskRecorderProjectActionViewModel>>(actions);
    }

    public async Task DeleteProjectAction(Guid projectId, Guid actionId)
    {
        // Deletes directly in the database; a missing id, or one of another project, affects no rows and does not throw.
        await _context.TaskRecorderProjectActions
            .Where(a => a.Id == actionId && a.ProjectId == projectId)
            .ExecuteDeleteAsync();
    }

    /// <summary>
    /// Removes only this project's link to the series. If the series id is unknown, the lookup
    /// yields null, Contains returns false, and nothing is saved. An unknown project id throws
    /// NotFoundException.
    /// </summary>
    public async Task DeleteProjectTask(Guid projectId, int seriesId)
    {
        var projectForUpdate = await _context.TaskRecorderProjects
            .Include(p => p.TaskRecordSeriesList)
            .FirstOrDefaultAsync(proj => proj.Id == projectId)
            ?? throw new NotFoundException(string.Format(_stringLocalizer["ProjectWithIdNotFound"]!, projectId));

        var taskForDelete = await _context.TaskRecordSeriesList
            .FirstOrDefaultAsync(task => task.Id == seriesId);

        projectForUpdate.TaskRecordSeriesList ??= new List<TaskRecordSeries>(0);

        if (projectForUpdate.TaskRecordSeriesList.Contains(taskForDelete))
        {
            projectForUpdate.TaskRecordSeriesList.Remove(taskForDelete);
            await _context.SaveChangesAsync();
        }
    }
}
