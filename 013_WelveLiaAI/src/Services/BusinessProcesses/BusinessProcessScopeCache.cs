/*
 * Builds a business process scope from the database once per process id and serves later requests
 * for that id from a dictionary held by this instance. Event types come through an Include on the
 * process, and object types come from a separate query filtered by process id. Unknown ids are
 * cached as an empty scope with a 30-day window, so repeat lookups for them also skip the
 * database.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Persistence;

namespace WelveLia.AI.Services.BusinessProcesses;

public sealed class BusinessProcessScopeCache(AiDbContext dbContext)
{
    /// <summary>
    /// Entries are never removed, so changes saved after the first load are not seen by this
    /// instance.
    /// </summary>
    private readonly Dictionary<Guid, BusinessProcessScope> _cache = new();

    public async Task<BusinessProcessScope> GetOrLoadAsync(Guid businessProcessId, CancellationToken ct)
    {
        if (_cache.TryGetValue(businessProcessId, out var cached))
            return cached;

        var process = await dbContext.BusinessProcesses
            .AsNoTracking()
            .Include(businessProcess => businessProcess.EventTypes)
            .FirstOrDefaultAsync(businessProcess => businessProcess.Id == businessProcessId, ct);

        if (process is null)
        {
            var emptyScope = BusinessProcessScope.Empty(businessProcessId);
            _cache[businessProcessId] = emptyScope;
            return emptyScope;
        }

        var objectTypes = await dbContext.ObjectTypeDefinitions
            .AsNoTracking()
            .Where(definition => definition.BusinessProcessId == businessProcessId)
            .ToListAsync(ct);

        var scope = new BusinessProcessScope(
            BusinessProcessId: businessProcessId,
            EventTypes: process.EventTypes,
            ObjectTypes: objectTypes,
            DefaultWindowDays: process.DefaultWindowDays,
            MapVersionPolicy: process.MapVersionPolicy);

        // Both loads are untracked, so the cached scope is detached from the context.
        _cache[businessProcessId] = scope;
        return scope;
    }
}
