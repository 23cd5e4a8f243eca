/*
 * Manages notations and their level settings through the EF Core context and a cache service, and
 * builds connection-rule matrices. Reads go through the cache; each write method saves its changes
 * first and then removes the cache keys that depend on them. Both write methods load the notation
 * with its LevelSettings, because their checks and removals run over that loaded collection. The
 * rule matrix comes from NotationsRuleService and is copied into plain jagged bool arrays for the
 * view model.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Common.Caching;
using WelveLia.Common.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using WelveLia.Services.NotationConnectionsValidator.NotationsRule;
using WelveLia.Services.NotationConnectionsValidator.NotationsRule.Models;
using WelveLia.Shared;
using WelveLia.ViewModels.Notation;

namespace WelveLia.Services.MapConfiguration;

public class NotationService(
    PSDatabaseContext _dbContext,
    ILogger<NotationService> logger,
    ICacheService cache,
    IStringLocalizer<SharedResource> localizer,
    ISystemStaticRulesService staticRulesService,
    NotationsRuleService notationsRuleService)
    : INotationService, IScopedService
{
    public async Task<IEnumerable<NotationViewModel>> GetAllWithElements()
    {
        // The query is materialized with ToListAsync inside the factory, so the cache stores
        // finished view models under "Notation.Vm" and not a deferred query.
        var result = await cache.GetOrCreateAsync("Notation.Vm", async () =>
        {
            var query = _dbContext.Notations.AsNoTracking().Include(x => x.NotationElements)
                .Select(nn => new NotationViewModel(nn.Id, nn.Name, nn.NotationElements.Select(ne =>
                    new NotationElementViewModel(ne.Id, ne.Name, ne.DisplayName))));
            return await query.ToListAsync();
        });

        return result;
    }

    public async Task UpdateNotationSettings(int notationId, NotationUpdateRequest settings,
        CancellationToken cancellationToken = default)
    {
        var notation = await _dbContext.Notations
            .Include(n => n.LevelSettings)
            .FirstOrDefaultAsync(n => n.Id == notationId, cancellationToken);

        if (notation == null)
            throw new KeyNotFoundException($"Notation {notationId} not found");
        notation.IsActive = settings.IsActive;
        // A null IsRulesActive keeps the stored flag, while IsActive is always overwritten.
        notation.IsRulesActive = settings.IsRulesActive ?? notation.IsRulesActive;
        // LevelNumbers lists the levels to delete, not the ones to keep. If the notation has
        // levels 1, 2 and 3 and LevelNumbers is [2, 3], levels 2 and 3 are removed.
        var removeLevel = notation.LevelSettings
            .Where(p => settings.LevelNumbers.Contains(p.LevelNumber))
            .ToArray();
        _dbContext.LevelSettings.RemoveRange(removeLevel);


        await _dbContext.SaveChangesAsync(cancellationToken);
        // Cache keys are dropped only after SaveChangesAsync succeeds, so a failed save leaves the
        // cache as it was.
        await cache.RemoveAsync($"{notationId}", cancellationToken);
        await cache.RemoveAsync("exludedTargetId", cancellationToken);
    }


    public async Task UpdateNotationEnabledLevels(
        int notationId,
        int[] enabledLevelIds,
        CancellationToken cancellationToken = default)
    {
        var notation = await _dbContext.Notations
            .Include(n => n.LevelSettings)
            .FirstOrDefaultAsync(n => n.Id == notationId, cancellationToken);

        if (notation == null)
            throw new KeyNotFoundException($"Notation {notationId} not found");

        // Every requested id must belong to this notation. For example, if the notation owns ids 5
        // and 6, a request of [5, 9] fails and reports 9.
        var invalidIds = enabledLevelIds.Where(p => !notation.LevelSettings.Any(x => x.Id == p)).ToArray();
        if (invalidIds.Length > 0)
            throw new ArgumentException($"Invalid level setting id(s): {string.Join(", ", invalidIds)}");

        var levelSettings = notation.LevelSettings.ToArray();

        // Any level missing from enabledLevelIds is disabled. An empty array therefore targets all
        // of the notation's levels, and duplicate ids have no effect.
        var levelIdsToDisable = levelSettings.Where(p => !enabledLevelIds.Contains(p.Id)).Select(x => x.Id).ToArray();

        if (levelIdsToDisable.Length > 0)
        {
            // The join keeps only node templates whose LevelId matches an existing LevelSettings
            // row. If any of those rows is among the levels being disabled, the whole update is
            // rejected before anything changes.
            var hasRelatedWithEnabledLevels = await _dbContext.NodeTemplates
                .AsNoTracking()
                .Where(x => x.LevelId != null)
                .Join(_dbContext.LevelSettings.AsNoTracking(),
                    sec => sec.LevelId!.Value,
                    ls => ls.Id,
                    (sec, ls) => new { ls.Id })
                .AnyAsync(x => levelIdsToDisable.Contains(x.Id), cancellationToken);

            if (hasRelatedWithEnabledLevels)
                throw new ArgumentException("Some records for specified levels are related to elements, cannot disable");
        }

        notation.LevelSettings.RemoveAll(p => levelIdsToDisable.Contains(p.Id));
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Collects the distinct notation ids of node templates that point at the disabled level
        // ids, so that each of those per-notation cache entries is cleared.
        var existedKeysModel = await _dbContext.NodeTemplates
            .Where(x => x.LevelId != null && levelIdsToDisable.Contains(x.LevelId.Value))
            .Select(x => x.NotationElement.NotationId)
            .Distinct()
            .ToArrayAsync(cancellationToken);

        foreach (var model in existedKeysModel)
            await cache.RemoveAsync($"{model}", cancellationToken);

        await cache.RemoveAsync("exludedTargetId", cancellationToken);
    }

    public async Task<NotationRuleMatrixViewModel> GetNotationMatrixRules(string notationName, CancellationToken ct)
    {
        // Matching trims and ignores case, so " ArchiMate " is accepted. Every other name produces
        // an empty rule field, and a null name throws at Trim.
        var normalized = notationName.Trim().ToLower();
        var v = normalized == "archimate"
            ? await notationsRuleService.GetArchiMateRules(ct)
            : new NotationRuleField { NodeTypesIndex = null, ConnectionsRuleMatrix = null };

        var boolMatrix = new Dictionary<string, bool[][]>();

        if (v.ConnectionsRuleMatrix == null)
            return new NotationRuleMatrixViewModel(null, null, false);
        foreach (var (fromKey, rows) in v.ConnectionsRuleMatrix)
        {
            // Each row is copied into a new array. For example, a key with 3 rows of 4 entries
            // becomes a bool[3][4] that does not share storage with the rule service's matrix.
            var copy = new bool[rows.Length][];
            for (var i = 0; i < rows.Length; i++)
            {
                copy[i] = new bool[rows[i].Count];
                rows[i].CopyTo(copy[i], 0);
            }

            boolMatrix[fromKey] = copy;
        }

        // The final true flags that a matrix was found, unlike the early return above.
        return new NotationRuleMatrixViewModel(boolMatrix, v.NodeTypesIndex, true);
    }
}
