/*
 * Works out which notation elements are available on which levels for the object source. It does
 * this by combining the notation and feature lists from ISystemStaticRulesService with the level
 * settings stored in the database. GetEnabledNotationIdsAsync keeps only those notations that are
 * attached to a level numbered 1 or higher and whose name appears in the static rules.
 * AvailablePairsQueryAsync builds an untracked query of level and element pairs limited to those
 * notations, and the public lookups run that query and group its results. When no notation is
 * enabled, each pair-based lookup returns an empty result without querying pairs.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Common.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using WelveLia.Shared.Constants.NotationElements;

namespace WelveLia.Services.DataSets.ObjectSource;

public class ObjectSourceAvailability : IObjectSourceAvailability, IScopedService
{
    private readonly PSDatabaseContext _dbContext;
    private readonly ISystemStaticRulesService _systemStaticRulesService;

    public ObjectSourceAvailability(
        PSDatabaseContext dbContext,
        ISystemStaticRulesService systemStaticRulesService)
    {
        _dbContext = dbContext;
        _systemStaticRulesService = systemStaticRulesService;
    }

    public async Task<IReadOnlyDictionary<int, IReadOnlyCollection<int>>> GetAvailableElementIdsByNotationIdAsync(
        CancellationToken cancellationToken = default)
    {
        // Each call first runs the enabled-notation query against the database, then builds the
        // pair query on top of it.
        var pairsQuery = await AvailablePairsQueryAsync(cancellationToken);
        if (pairsQuery == null)
            return new Dictionary<int, IReadOnlyCollection<int>>();

        var pairs = await pairsQuery.ToListAsync(cancellationToken);
        // The hidden-name filter runs in memory on the fetched pairs. An element linked to several
        // levels produces several pairs, and ToHashSet collapses them so each element id appears
        // once per notation. A notation whose elements are all hidden gets no key.
        return pairs
            .Where(pair => !NotationElementVisibility.IsHiddenFromObjectSource(pair.ElementName))
            .GroupBy(pair => pair.NotationId)
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyCollection<int>)group.Select(static pair => pair.ElementId).ToHashSet());
    }

    public async Task<IReadOnlyDictionary<int, IReadOnlyCollection<int>>> GetEnabledLevelIdsByElementIdAsync(
        IReadOnlyCollection<int> elementIds,
        CancellationToken cancellationToken = default)
    {
        // An empty input returns at once and skips both database queries.
        if (elementIds.Count == 0)
            return new Dictionary<int, IReadOnlyCollection<int>>();

        var pairsQuery = await AvailablePairsQueryAsync(cancellationToken);
        if (pairsQuery == null)
            return new Dictionary<int, IReadOnlyCollection<int>>();

        // The id filter is added to the query before ToListAsync, so it runs in the database.
        // Requested ids that have no pair are absent from the result. Unlike the notation lookup,
        // this method applies no hidden-name filter.
        var pairs = await pairsQuery
            .Where(pair => elementIds.Contains(pair.ElementId))
            .ToListAsync(cancellationToken);
        return pairs
            .GroupBy(pair => pair.ElementId)
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyCollection<int>)group.Select(static pair => pair.LevelId).ToHashSet());
    }

    public async Task<IReadOnlyCollection<int>> GetEnabledElementIdsOnLevelAsync(
        int levelNumber,
        CancellationToken cancellationToken = default)
    {
        var pairsQuery = await AvailablePairsQueryAsync(cancellationToken);
        if (pairsQuery == null)
            return [];

        // The base query already drops levels numbered below 1, so a levelNumber of 0 or less
        // always yields an empty set.
        var levelElementIds = await pairsQuery
            .Where(pair => pair.LevelNumber == levelNumber)
            .Select(pair => pair.ElementId)
            .ToListAsync(cancellationToken);
        return levelElementIds.ToHashSet();
    }

    public bool IsOrgStructureSourceEnabled()
    {
        var availableFeatures = _systemStaticRulesService.GetFeatures();
        // A null feature list gives null here, and comparing with true turns that into false.
        return availableFeatures?.Contains("object_repository") == true;
    }

    public async Task<IReadOnlyCollection<OrgStructureSourcePairs.Candidate>> GetEnabledElementCandidatesAsync(
        CancellationToken cancellationToken = default)
    {
        var enabledNotationIds = await GetEnabledNotationIdsAsync(cancellationToken);
        if (enabledNotationIds.Count == 0)
            return [];

        // Candidates include every element of an enabled notation, whether or not any level lists
        // that element. The pair query, by contrast, also requires the element to be on the level.
        return await _dbContext.NotationElements
            .AsNoTracking()
            .Where(element => element.NotationId != null && enabledNotationIds.Contains(element.NotationId.Value))
            .Select(element => new OrgStructureSourcePairs.Candidate(
                element.NotationId!.Value,
                element.Notation.Name,
                element.Id,
                element.Name,
                element.DisplayName))
            .ToListAsync(cancellationToken);
    }

    private async Task<HashSet<int>> GetEnabledNotationIdsAsync(CancellationToken cancellationToken)
    {
        var availableNotationNames = _systemStaticRulesService.GetNotations();
        if (availableNotationNames.Count == 0)
            return [];

        // Distinct collapses a notation that is attached to several levels into one row.
        var notations = await _dbContext.LevelSettings
            .AsNoTracking()
            .Where(level => level.LevelNumber >= 1)
            .SelectMany(level => level.Notations)
            .Select(notation => new
            {
                notation.Id,
                notation.Name
            })
            .Distinct()
            .ToListAsync(cancellationToken);

        // Name matching happens in memory through ContainsNotation on the static rules'
        // collection.
        return notations
            .Where(notation => availableNotationNames.ContainsNotation(notation.Name))
            .Select(notation => notation.Id)
            .ToHashSet();
    }

    private async Task<IQueryable<AvailablePair>?> AvailablePairsQueryAsync(
        CancellationToken cancellationToken)
    {
        var enabledNotationIds = await GetEnabledNotationIdsAsync(cancellationToken);
        if (enabledNotationIds.Count == 0)
            return null;

        // The query is returned without being run, so callers can add Where or Select before
        // materializing it. A pair needs three things: the element listed on the level, its
        // notation enabled, and that same notation attached to the level. For example, if level 2
        // lists element 7 of notation 3 but not notation 3 itself, no pair is produced.
        return _dbContext.LevelSettings
            .AsNoTracking()
            .Where(level => level.LevelNumber >= 1)
            .SelectMany(level => level.NotationElements
                .Where(element => element.NotationId != null &&
                    enabledNotationIds.Contains(element.NotationId.Value) &&
                    level.Notations.Any(notation => notation.Id == element.NotationId))
                .Select(element => new AvailablePair
                {
                    LevelId = level.Id,
                    LevelNumber = level.LevelNumber,
                    NotationId = element.NotationId!.Value,
                    ElementId = element.Id,
                    ElementName = element.Name
                }));
    }

    /// <summary>
    /// This class is the projection target of the pair query, so its properties must stay
    /// translatable by EF Core.
    /// </summary>
    private sealed class AvailablePair
    {
        public int LevelId { get; init; }
        public int LevelNumber { get; init; }
        public int NotationId { get; init; }
        public int ElementId { get; init; }
        public string ElementName { get; init; } = string.Empty;
    }
}
