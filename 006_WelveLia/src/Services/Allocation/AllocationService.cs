/*
 * Allocates FTE values from maps to units of an organizational structure, whose hierarchy keys are
 * turned into LTree paths from the three data sets with DisplayOrder 1, 2 and 3. Most public
 * methods load the structure, check the requested keys and read allocation entries through
 * ApplyAllocationEntryFilter, which applies the configured minimum process level and an optional
 * map filter. Summaries compute allocated FTEs (entries on or below a unit) and available FTEs
 * once for a whole key set, then pair the two results per key in BuildSummary. Among the methods
 * here, only ApplyAllocationActions writes: it stages adds, removals and edits on the shared
 * context and saves them together.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Identity;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Application.Interfaces.OrgStructure;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Extensions;
using WelveLia.Shared.Models;
using WelveLia.ViewModels.Allocation;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.Allocation;


namespace WelveLia.Services.Allocation;

public partial class AllocationService : IAllocationService, IScopedService
{
    /// <summary>
    /// The one context for reads and writes; ApplyAllocationActions relies on its change tracking
    /// to persist removed entries and edited FteValue values with a single SaveChangesAsync.
    /// </summary>
    private readonly PSDatabaseContext _db;
    private readonly IStringLocalizer<SharedResource> _localizer;

    private readonly IDataSetQueryFacade _dataSetQueryFacade;
    private readonly IOrgStructureService _orgStructureService;
    private readonly IAccessEvaluationService _accessEvaluationService;
    private readonly IAllocationSettingsService _allocationSettingsService;
    /// <summary>
    /// Each of these expression-bodied properties reads one of the injected fields, so every alias
    /// and its field refer to the same instance.
    /// </summary>
    private PSDatabaseContext projectionDbContext => _db;
    private IStringLocalizer<SharedResource> localizer => _localizer;
    private IOrgStructureService organizationalStructureQueryService => _orgStructureService;
    private IOrgStructureService _orgStructureRead => _orgStructureService;
    private IAllocationSettingsService settingsService => _allocationSettingsService;
    private IAllocationSettingsService _settingsService => _allocationSettingsService;
    private IAllocationSettingsService _allocationSettingService => _allocationSettingsService;
    private IAccessEvaluationService accessEvaluationService => _accessEvaluationService;
    private IDataSetQueryFacade orgStructurePropertyService => _dataSetQueryFacade;
    private IDataSetQueryFacade _orgStructurePropertyService => _dataSetQueryFacade;

    public AllocationService(PSDatabaseContext db,
        IStringLocalizer<SharedResource> localizer,
        IDataSetQueryFacade dataSetQueryFacade,
        IOrgStructureService orgStructureService,
        IAccessEvaluationService accessEvaluationService,
        IAllocationSettingsService allocationSettingsService)
    {
        _db = db;
        _localizer = localizer;
        _dataSetQueryFacade = dataSetQueryFacade;
        _orgStructureService = orgStructureService;
        _accessEvaluationService = accessEvaluationService;
        _allocationSettingsService = allocationSettingsService;
    }


    public async Task<IdTitleDto<Guid>[]> GetVacantFields(CancellationToken cancellationToken = default)
    {
        var orgStructure = await _orgStructureService.GetOrgStructureWithParentAndChildAndFieldsAsync(cancellationToken);
        // An absent structure gives an empty array, but when it exists Single throws unless
        // exactly one data set has DisplayOrder 3; each field of that set becomes an id and alias
        // pair.
        return orgStructure == null ? [] : [.. orgStructure.DataSets.Single(p => p.DisplayOrder == 3).Fields.Select(p => new IdTitleDto<Guid>(p.Id, p.Alias))];
    }

    public Task<IReadOnlyCollection<CascadeAllocationEntryDto>> GetCascadeEntriesByMapId(Guid mapId,
        UserDto user, CancellationToken cancellationToken = default)
        => GetCascadeAllocationEntriesFillableByUser(mapId, user, cancellationToken);

    /// <summary>
    /// Lists only entries bound exactly at the key's unit, not below it, unlike the summaries,
    /// which also count descendants. Maps the user may read get their FTE and its share of the
    /// unit's available FTE; the rest keep just the map and entry id with the hidden flag set, so
    /// the caller sees that an entry exists without its value. EnrichWithProcessNumber runs last,
    /// on the combined list.
    /// </summary>
    public async Task<IReadOnlyCollection<AllocatedMapHierarchyInfoDto>> GetHierarchyAllocationsByOrgStructKey(
        OrgStructureHierarchyKeyDto orgStructKey, Guid[] processMapIds,
        UserDto user, CancellationToken cancellationToken = default)
    {
        var orgStructure = await _orgStructureService.GetOrgStructureWithParentAndChildAndFieldsAsync(cancellationToken)
                           ?? throw new BusinessValidationException(_localizer["Allocation_OrgStructureNotFound"].Value);

        await EnsureOrgStructureKeysExist(orgStructure, new[] { orgStructKey }, cancellationToken);

        var settings = await _allocationSettingsService.GetSettingsOrDefault(cancellationToken);

        var path = KeyPath(orgStructure, orgStructKey);
        var entries = await ApplyAllocationEntryFilter(settings.MinProcessLevelNumber, processMapIds)
            .Where(p => p.OrgUnitPath == path)
            .Select(p => new { p.Id, p.FteValue, Map = new AllocatedMapItemDto(p.Map!.Id, p.Map.Title!, p.Map.Level, null, null) })
            .ToArrayAsync(cancellationToken);
        var readable = await FilterReadableMapIds(user, entries.Select(p => p.Map.Id), cancellationToken);
        // Available FTE is requested for this single key, so First takes the one result.
        var available = (await CalculateAvailableFtes(orgStructure, [orgStructKey], settings, cancellationToken)).First().Fte;

        return await EnrichWithProcessNumber([.. entries.Select(p => readable.Contains(p.Map.Id)
            ? new AllocatedMapHierarchyInfoDto(p.Map, p.FteValue, CalculateFteLoadPercent(p.FteValue, available), p.Id)
            : new AllocatedMapHierarchyInfoDto(p.Map, null, null, p.Id, true))], cancellationToken);
    }

    public async Task ApplyAllocationActions(IReadOnlyCollection<AllocationActionDto> actions,
        UserDto user, CancellationToken cancellationToken = default)
    {
        var settings = await _allocationSettingsService.GetSettingsOrDefault(cancellationToken);
        // Values are checked against the configured input format before the structure or any entry
        // is loaded.
        EnsureValidManualValue(_localizer, actions, settings.InputFormat);
        var orgStructure = await _orgStructureService.GetOrgStructureWithParentAndChildAndFieldsAsync(cancellationToken)
                           ?? throw new BusinessValidationException(_localizer["Allocation_OrgStructureNotFound"].Value);
        var binds = actions.OfType<AllocationBindMapDto>().ToArray();
        var updates = actions.OfType<AllocationUpdateFteDto>().ToArray();
        // Unbind and update actions both need an existing entry, so their ids are gathered
        // together; the dictionary loaded next is tracked, which is why removing or editing its
        // values is what SaveChangesAsync writes.
        Guid[] ids = [.. actions.OfType<AllocationUnbindMapDto>().Select(p => p.AllocationEntryId), .. updates.Select(p => p.AllocationEntryId)];
        var entries = await _db.AllocationEntries.Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, cancellationToken);
        // If any referenced entry is missing, the whole batch fails here, before any change is
        // staged.
        if (ids.Any(p => !entries.ContainsKey(p)))
        {
            throw new NotFoundException(_localizer["Allocation_EntryNotFound"].Value);
        }

        await EnsureOrgStructureKeysExist(orgStructure, [.. binds.Select(p => p.OrgStructureKey)], cancellationToken);
        // Every unit that receives a value needs its available FTE: bind keys as given, update
        // keys rebuilt from the stored entry path. Distinct drops repeated keys so each unit is
        // calculated once.
        OrgStructureHierarchyKeyDto[] keys = [.. binds.Select(p => p.OrgStructureKey)
            .Concat(updates.Select(p => OrgStructureHierarchyKeyDto.FromLTree(entries[p.AllocationEntryId].OrgUnitPath))).Distinct()];
        // Computed once, before the loop, from the state that exists before any action in this
        // batch is applied.
        var availableFtes = await CalculateAvailableFtes(orgStructure, keys, settings, cancellationToken);

        // Actions run in the order given; ConvertFteByInputFormat turns each input value into an
        // FTE using the configured format and that unit's available FTE.
        foreach (var action in actions)
        {
            switch (action)
            {
                case AllocationBindMapDto bind:
                    _db.AllocationEntries.Add(new AllocationEntry { MapId = bind.MapId, OrgUnitPath = KeyPath(orgStructure, bind.OrgStructureKey),
                        FteValue = ConvertFteByInputFormat(bind.Value, settings.InputFormat, bind.OrgStructureKey, availableFtes) });
                    break;
                case AllocationUnbindMapDto unbind:
                    _db.AllocationEntries.Remove(entries[unbind.AllocationEntryId]);
                    break;
                case AllocationUpdateFteDto update:
                    var entry = entries[update.AllocationEntryId];
                    entry.FteValue = ConvertFteByInputFormat(update.Value, settings.InputFormat, OrgStructureHierarchyKeyDto.FromLTree(entry.OrgUnitPath), availableFtes);
                    break;
            }
        }

        // One save for the whole batch, so adds, removals and edits are written together.
        await _db.SaveChangesAsync(cancellationToken);
    }
    
    /// <summary>
    /// Works on the exact unit path only and folds in pending actions without applying them. Bind
    /// actions aimed at other keys are ignored. Example: entries E1 (map M1) and E2 (map M2) on the
    /// unit, an unbind of E2 and a bind of M3 to the same key give M1 and M3.
    /// </summary>
    public async Task<IReadOnlyCollection<Guid>> GetForbiddenMapIds(
        OrgStructureHierarchyKeyDto targetKey,
        IReadOnlyCollection<AllocationBindMapDto> bindActions,
        IReadOnlyCollection<AllocationUnbindMapDto> unbindActions,
        CancellationToken cancellationToken = default)
    {
        var orgStructure = await _orgStructureService.GetOrgStructureWithParentAndChildAndFieldsAsync(cancellationToken)
                           ?? throw new BusinessValidationException(_localizer["Allocation_OrgStructureNotFound"].Value);

        await EnsureOrgStructureKeysExist(orgStructure, new[] { targetKey }, cancellationToken);

        var path = KeyPath(orgStructure, targetKey);
        var current = await _db.AllocationEntries.Where(p => p.OrgUnitPath == path).Select(p => new { p.Id, p.MapId }).ToArrayAsync(cancellationToken);
        var unbindIds = unbindActions.Select(p => p.AllocationEntryId).ToHashSet();

        // Every map that stays bound, or becomes bound after the pending actions, is forbidden for this target.
        return [.. current.Where(p => !unbindIds.Contains(p.Id)).Select(p => p.MapId)
            .Concat(bindActions.Where(p => p.OrgStructureKey == targetKey).Select(p => p.MapId)).Distinct()];
    }

    public async Task<IReadOnlyCollection<AllocationSummaryDto>> GetRootSummary(Guid[] processMapIds, UserDto user,
        CancellationToken cancellationToken = default)
    {
        var orgStructure = await _orgStructureService.GetOrgStructureWithParentAndChildAndFieldsAsync(cancellationToken)
                           ?? throw new BusinessValidationException(_localizer["Allocation_OrgStructureNotFound"].Value);

        var rootOrgStructureIds = await GetRootOrgStructureIds(orgStructure, cancellationToken);

        // Root units become keys with no position or third part, so each summary covers the whole
        // root unit and, through the allocated calculation, everything below it.
        OrgStructureHierarchyKeyDto[] keys = rootOrgStructureIds.Select(p =>
            new OrgStructureHierarchyKeyDto(p, null, null)).ToArray();
        
        var settings = await _allocationSettingsService.GetSettingsOrDefault(cancellationToken);
        
        var allocatedFtes = await CalculateAllocatedFtes(orgStructure, keys, settings, processMapIds, user, cancellationToken);
        var availableFtes = await CalculateAvailableFtes(orgStructure, keys, settings, cancellationToken);
        
        var summaries = new List<AllocationSummaryDto>(keys.Length);

        foreach (var key in keys)
        {
            // Both results are computed for the same key set, and First throws if a key is missing
            // from either of them.
            var allocatedItem = allocatedFtes.First(p => p.Key == key);
            var availableItem = availableFtes.First(p => p.Key == key);

            summaries.Add(BuildSummary(key, allocatedItem, availableItem));
        }

        return summaries;
    }

    public async Task<Dictionary<string, AllocationSummaryDto[]>> GetNestedOrgStructureSummary(string[] orgStructureIds,
        Guid[] processMapIds, UserDto user, CancellationToken cancellationToken = default)
    {
        // An empty id array is rejected before the structure is loaded.
        if (orgStructureIds.IsEmpty())
        {
            throw new BusinessValidationException(_localizer["Allocation_KeysRequired"].Value);
        }

        var orgStructure = await _orgStructureService.GetOrgStructureWithParentAndChildAndFieldsAsync(cancellationToken)
                           ?? throw new BusinessValidationException(_localizer["Allocation_OrgStructureNotFound"].Value);

        var keysFrom = new List<OrgStructureHierarchyKeyDto>();
        keysFrom.AddRange(orgStructureIds.Select(p => new OrgStructureHierarchyKeyDto(p, null, null)));
        await EnsureOrgStructureKeysExist(orgStructure, keysFrom, cancellationToken);

        // Duplicates are dropped before the lookup, so a parent id repeated in the request still
        // yields a single dictionary entry.
        var distinctKeys = orgStructureIds.Distinct().ToArray();
        var nestedOrgStructureKeys =
            await GetNestedOrgStructureKeysByParents(orgStructure, distinctKeys, cancellationToken);

        // Children shared by several parents are flattened and deduplicated so each unit is
        // calculated once; the loop below matches results back by OrgStructureId alone.
        var orgStructureKeys = nestedOrgStructureKeys.SelectMany(p => p.Value).Distinct().Select(p =>
            new OrgStructureHierarchyKeyDto(p, null, null)).ToArray();
        
        var settings = await _allocationSettingsService.GetSettingsOrDefault(cancellationToken);
        
        var allocatedFtes = await CalculateAllocatedFtes(orgStructure, orgStructureKeys, settings, processMapIds, user, cancellationToken);
        var availableFtes = await CalculateAvailableFtes(orgStructure, orgStructureKeys, settings, cancellationToken);

        var result = new Dictionary<string, AllocationSummaryDto[]>(nestedOrgStructureKeys.Count);

        foreach (var item in nestedOrgStructureKeys)
        {
            // A child listed under two parents gets the same summary values in both lists.
            result[item.Key] = item.Value.Select(p =>
            {
                var allocatedItem = allocatedFtes.First(x => x.Key.OrgStructureId == p);
                var availableItem = availableFtes.First(x => x.Key.OrgStructureId == p);

                return BuildSummary(new OrgStructureHierarchyKeyDto(p, null, null)
                    , allocatedItem, availableItem);
            }).ToArray();
        }
        
        return result;
    }

    /// <summary>
    /// Like the nested summary, but parent keys carry a position id, children come back as full
    /// hierarchy keys and results are matched back with == on the whole key.
    /// </summary>
    public async Task<IReadOnlyCollection<AllocationSummaryByParentDto>> GetSummaryByOrgStructureKeys(
        OrgStructureRequestKeyDto[] orgStructureParentKeys, Guid[] processMapIds, UserDto user,
        CancellationToken cancellationToken = default)
    {
        if (orgStructureParentKeys.IsEmpty())
        {
            throw new BusinessValidationException(_localizer["Allocation_KeysRequired"].Value);
        }

        var orgStructure = await _orgStructureService.GetOrgStructureWithParentAndChildAndFieldsAsync(cancellationToken)
                           ?? throw new BusinessValidationException(_localizer["Allocation_OrgStructureNotFound"].Value);

        var keysFrom = new List<OrgStructureHierarchyKeyDto>();
        keysFrom.AddRange(orgStructureParentKeys.Select(p => new OrgStructureHierarchyKeyDto(p.OrgStructureId, p.PositionId, null)));
        await EnsureOrgStructureKeysExist(orgStructure, keysFrom, cancellationToken);

        var orgStructureKeys =
            await GetOrgStructureChildrenByParents(orgStructure, orgStructureParentKeys, cancellationToken);

        // All children are calculated in one pass; duplicates across parents are removed first.
        var allKeys = orgStructureKeys.SelectMany(p => p.Children).Distinct().ToArray();
        
        var settings = await _allocationSettingsService.GetSettingsOrDefault(cancellationToken);
        
        var allocatedFtes = await CalculateAllocatedFtes(orgStructure, allKeys, settings, processMapIds, user, cancellationToken);
        var availableFtes = await CalculateAvailableFtes(orgStructure, allKeys, settings, cancellationToken);

        var result = new List<AllocationSummaryByParentDto>(orgStructureParentKeys.Length);

        foreach (var item in orgStructureKeys)
        {
            result.Add(new AllocationSummaryByParentDto(item.Parent
                , new List<AllocationSummaryDto>(item.Children.Select(p =>
                {
                    var allocatedItem = allocatedFtes.First(x => p == x.Key);
                    var availableItem = availableFtes.First(x => p == x.Key);

                    return BuildSummary(p, allocatedItem, availableItem);
                }))));
        }

        return result;
    }

    public Task<AllocationSearchResultDto> SearchByMapTitle(string title, UserDto user,
        CancellationToken cancellationToken = default)
        => SearchByProcessLevelAsync(title, user, cancellationToken);

    /// <summary>
    /// Builds the unit's LTree path from the key and the ids of the data sets with DisplayOrder 1,
    /// 2 and 3; Single throws if any of those orders is missing or repeated. Entries store this
    /// same path in OrgUnitPath, which is what every lookup compares against.
    /// </summary>
    private static LTree KeyPath(OrganizationalStructure orgStructure, OrgStructureHierarchyKeyDto key)
        => key.BuildPath(orgStructure.DataSets.Single(p => p.DisplayOrder == 1).Id,
            orgStructure.DataSets.Single(p => p.DisplayOrder == 2).Id, orgStructure.DataSets.Single(p => p.DisplayOrder == 3).Id);

    /// <summary>
    /// Entries are read without tracking. Only entries whose map level is at least the configured
    /// minimum are kept; a null map id array means all maps, while an empty one matches none.
    /// </summary>
    private IQueryable<AllocationEntry> ApplyAllocationEntryFilter(int minProcessLevelNumber, Guid[]? processMapIds)
        => _db.AllocationEntries.AsNoTracking()
            .Where(p => p.Map!.Level >= minProcessLevelNumber && (processMapIds == null || processMapIds.Contains(p.MapId)));

    private static class AllocationFilterExpressionsUtilsInternal
    {
        /// <summary>
        /// Same level rule as ApplyAllocationEntryFilter, as an in-memory predicate over validation
        /// entries; settings is captured, so its minimum is read each time the predicate runs.
        /// </summary>
        public static Func<InternalAllocationValidationEntryWithOrgUnitPath, bool> HideEntries(AllocationSettingsDto settings)
            => p => p.ProcessLevel >= settings.MinProcessLevelNumber;
    }

    /// <summary>
    /// BuildWithChildOrgStructIds yields, per key path, the unit paths that count for that key.
    /// Each result holds the FTE sum, the entry count and a flag that is set when any counted map
    /// is not readable by the user; with no user the readable set stays null and the flag is false.
    /// Example: key path a with paths {a} and entries at a (0.5), a.b (0.25) and c (1.0) gives 0.75
    /// from 2 entries.
    /// </summary>
    private async Task<IReadOnlyCollection<OrgStructureAllocatedFteByKey>> CalculateAllocatedFtes(
        OrganizationalStructure orgStructure, IReadOnlyCollection<OrgStructureHierarchyKeyDto> keys,
        AllocationSettingsDto settings,
        Guid[]? processMapIds, UserDto? user, CancellationToken cancellationToken)
    {
        AllocationKeyWithPath[] keysWithPath = [.. keys.Select(p => new AllocationKeyWithPath(p, KeyPath(orgStructure, p)))];
        var pathsByKey = await BuildWithChildOrgStructIds(orgStructure, keysWithPath, cancellationToken);
        // Every filtered entry is loaded; narrowing by path happens in memory below.
        var entries = await ApplyAllocationEntryFilter(settings.MinProcessLevelNumber, processMapIds)
            .Select(p => new { p.OrgUnitPath, p.MapId, p.FteValue }).ToArrayAsync(cancellationToken);
        // An entry counts for a key when it sits on one of the key's units or below it.
        entries = [.. entries.Where(e => pathsByKey.Values.Any(s => s.Any(p => IsOnOrBelow(e.OrgUnitPath, p))))];
        // Readability is checked once for the map ids of all kept entries, not per key.
        var readable = user == null ? null : await FilterReadableMapIds(user, entries.Select(p => p.MapId), cancellationToken);

        return [.. keysWithPath.Select(k =>
        {
            // An entry under the units of several keys counts toward each of them.
            var own = entries.Where(e => pathsByKey[k.Path].Any(p => IsOnOrBelow(e.OrgUnitPath, p))).ToArray();
            return new OrgStructureAllocatedFteByKey(k.Value, own.Sum(e => e.FteValue), own.Length,
                readable != null && own.Any(e => !readable.Contains(e.MapId)));
        })];
    }

    /// <summary>
    /// Compares the text forms: equal paths match, and a prefix match must end at a label boundary,
    /// so a.b is below a but ab is not.
    /// </summary>
    private static bool IsOnOrBelow(LTree path, LTree unit)
        => path.ToString() == unit.ToString() || path.ToString().StartsWith(unit + ".");

}

/// <summary>
/// Adds a ProcessMaps property to the context through an extension block; it returns the same set
/// as Maps.
/// </summary>
internal static class AllocationDbContextAliases
{
    extension(PSDatabaseContext db) { public DbSet<WelveLia.Domain.ProcessModeling.Entities.Map.Map> ProcessMaps => db.Maps; }
}
