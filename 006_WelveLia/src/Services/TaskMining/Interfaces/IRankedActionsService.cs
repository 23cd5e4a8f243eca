/*
 * Computes ranked markup data for several project ids at once, by events or by events and actions,
 * keyed by Guid.
 */
using WelveLia.Services.TaskMining.Markup;

namespace WelveLia.Services.TaskMining.Interfaces;

public interface IRankedActionsService
{
    Task<Dictionary<Guid, MarkupByEventsProjectData>> GetRankedActionsForProjects(IEnumerable<Guid> projectIds);
    Task<Dictionary<Guid, MarkupByEventsAndActionsProjectData>> GetRankedEventsAndActionsForProjects(IEnumerable<Guid> projectIds);
}
