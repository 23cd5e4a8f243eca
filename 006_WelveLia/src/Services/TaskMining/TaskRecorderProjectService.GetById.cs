/*
 * Loads one task recorder project by id with its ordered logs, log events, nodes and actions, as a
 * read-only graph.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.TaskMining.Interfaces;

namespace WelveLia.Services.TaskMining;

public partial class TaskRecorderProjectService : ITaskRecorderProjectService
{
    private PSDatabaseContext db => _db;

    public async Task<TaskRecorderProject> GetById(Guid projectId)
    {
        // Each Include repeats the same ordered Logs filter so EF Core merges the three paths into
        // one; they load LogEvents, Nodes with Action, and Nodes with Event. AsNoTracking means
        // edits to the result are not saved by this context.
        var project = await db.TaskRecorderProjects
            .Include(x => x.Logs.OrderBy(y => y.CreatedAt))
                .ThenInclude(x => x.LogEvents.OrderBy(y => y.EventTime))
            .Include(x => x.Logs.OrderBy(y => y.CreatedAt))
                .ThenInclude(x => x.Nodes.OrderBy(y => y.EventTime))
                .ThenInclude(x => x.Action)
            .Include(x => x.Logs.OrderBy(y => y.CreatedAt))
                .ThenInclude(x => x.Nodes.OrderBy(y => y.EventTime))
                .ThenInclude(x => x.Event)
            .Include(x => x.Actions)
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == projectId);

        // No matching id yields NotFoundException rather than null.
        return project ?? throw new NotFoundException("Log not found");
    }
}
