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


namespace WelveLia.Services.Allocation;

public partial class AllocationService : IAllocationService, IScopedService
{
    private readonly PSDatabaseContext _db;
    private readonly IStringLocalizer<SharedResource> _localizer;

    private readonly IDataSetQueryFacade _dataSetQueryFacade;
    private readonly IOrgStructureService _orgStructureService;
    private readonly IAccessEvaluationService _accessEvaluationService;
    private readonly IAllocationSettingsService _allocationSettingsService;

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


    public Task<IdTitleDto<Guid>[]> GetVacantFields(CancellationToken cancellationToken = default)
    {
        return GenerateFteFieldsQuery(_db)
            .Select(p => new IdTitleDto<Guid>(p.Id, p.Alias))
            .ToArrayAsync(cancellationToken);
    }

    public async Task<IReadOnlyCollection<CascadeAllocationEntryDto>> GetCascadeEntriesByMapId(Guid mapId,
        UserDto user, CancellationToken cancellationToken = default)
    {
        var entries = await GenerateCascadeQueryByProcessMapId(_db, mapId)
            .ToArrayAsync(cancellationToken);

        var readableFteFields = await GetReadableFteFields(user, cancellationToken);

        // Entries without a field name are always kept. Others are kept only when the user can
        // read a field with the same name.
        return entries
            .Where(p => p.Field?.Name == null
                        || readableFteFields.Any(f => f.Name == p.Field.Name))
            .ToArray();
    }

    public async Task<IReadOnlyCollection<AllocatedMapHierarchyInfoDto>> GetHierarchyAllocationsByOrgStructKey(
        OrgStructureHierarchyKeyDto orgStructKey, Guid[] processMapIds,
        UserDto user, CancellationToken cancellationToken = default)
    {
        var orgStructure = await _orgStructureService.GetOrgStructureWithParentAndChildAndFieldsAsync(cancellationToken)
                           ?? throw new BusinessValidationException(_localizer["Allocation_OrgStructureNotFound"].Value);

        // Fails fast when the key does not exist in the loaded structure, before any totals are
        // computed.
        await EnsureOrgStructureKeysExist(orgStructure, new[] { orgStructKey }, cancellationToken);

        var settings = await _allocationSettingsService.GetSettingsOrDefault(cancellationToken);

        var allocatedFtes =
            await CalculateAllocatedFtes(orgStructure, [orgStructKey], settings, processMapIds, user, cancellationToken);

        // Sorted by unit, then field name, so repeated calls return the same order.
        return allocatedFtes.OrderBy(p => p.OrgStructureId).ThenBy(p => p.FieldName).Select(p =>
                new AllocatedMapHierarchyInfoDto(p.ProcessMapId, p.ProcessMapOwnerId, p.FieldValue))
            .ToArray();
    }

    public async Task ApplyAllocationActions(IReadOnlyCollection<AllocationActionDto> actions,
        UserDto user, CancellationToken cancellationToken = default)
    {
        // Maps for the same target key are sent in one update call.
        var groupedActions = actions.GroupBy(p => p.TargetKey);
        foreach (var group in groupedActions)
        {
            await UpdateMapAllocations(group.Key, group.Select(p => p.MapId).ToArray(), user, cancellationToken);
        }
    }
    
    public async Task<IReadOnlyCollection<Guid>> GetForbiddenMapIds(
        OrgStructureHierarchyKeyDto targetKey,
        IReadOnlyCollection<AllocationBindMapDto> bindActions,
        IReadOnlyCollection<AllocationUnbindMapDto> unbindActions,
        CancellationToken cancellationToken = default)
    {
        var orgStructure = await _orgStructureService.GetOrgStructureWithParentAndChildAndFieldsAsync(cancellationToken)
                           ?? throw new BusinessValidationException(_localizer["Allocation_OrgStructureNotFound"].Value);

        await EnsureOrgStructureKeysExist(orgStructure, new[] { targetKey }, cancellationToken);

        var settings = await _allocationSettingsService.GetSettingsOrDefault(cancellationToken);

        var forbiddenIdsByKey = await ComputeForbiddenMapIds(new[] { targetKey }, bindActions, unbindActions, orgStructure, settings, cancellationToken);
        // The indexer cannot miss, because the dictionary is built from the same single key.
        return forbiddenIdsByKey[targetKey];
    }

    public async Task<IReadOnlyCollection<AllocationSummaryDto>> GetRootSummary(Guid[] processMapIds, UserDto user,
        CancellationToken cancellationToken = default)
    {
        var orgStructure = await _orgStructureService.GetOrgStructureWithParentAndChildAndFieldsAsync(cancellationToken)
                           ?? throw new BusinessValidationException(_localizer["Allocation_OrgStructureNotFound"].Value);

        var rootOrgStructureIds = await GetRootOrgStructureIds(orgStructure, cancellationToken);

        OrgStructureHierarchyKeyDto[] keys = rootOrgStructureIds.Select(p =>
            new OrgStructureHierarchyKeyDto(p, null, null)).ToArray();
        
        var settings = await _allocationSettingsService.GetSettingsOrDefault(cancellationToken);
        
        var allocatedFtes = await CalculateAllocatedFtes(orgStructure, keys, settings, processMapIds, user, cancellationToken);
        var availableFtes = await CalculateAvailableFtes(orgStructure, keys, settings, cancellationToken);
        
        var summaries = new List<AllocationSummaryDto>(keys.Length);

        foreach (var key in keys)
        {
            // CalculateAllocatedFtes returns one entry per key, so First finds a match here.
            var allocatedItem = allocatedFtes.First(p => p.Key == key);
            var availableItem = availableFtes.First(p => p.Key == key);

            summaries.Add(BuildSummary(key, allocatedItem, availableItem));
        }

        return summaries;
    }

    public async Task<Dictionary<string, AllocationSummaryDto[]>> GetNestedOrgStructureSummary(string[] orgStructureIds,
        Guid[] processMapIds, UserDto user, CancellationToken cancellationToken = default)
    {
        // An empty list is rejected before the structure is loaded.
        if (orgStructureIds.IsEmpty())
        {
            throw new BusinessValidationException(_localizer["Allocation_KeysRequired"].Value);
        }

        var orgStructure = await _orgStructureService.GetOrgStructureWithParentAndChildAndFieldsAsync(cancellationToken)
                           ?? throw new BusinessValidationException(_localizer["Allocation_OrgStructureNotFound"].Value);

        var keysFrom = new List<OrgStructureHierarchyKeyDto>();
        keysFrom.AddRange(orgStructureIds.Select(p => new OrgStructureHierarchyKeyDto(p, null, null)));
        await EnsureOrgStructureKeysExist(orgStructure, keysFrom, cancellationToken);

        // Duplicate parent ids are resolved once. The result dictionary is keyed by parent id.
        var distinctKeys = orgStructureIds.Distinct().ToArray();
        var nestedOrgStructureKeys =
            await GetNestedOrgStructureKeysByParents(orgStructure, distinctKeys, cancellationToken);

        // A unit nested under several requested parents is calculated only once.
        var orgStructureKeys = nestedOrgStructureKeys.SelectMany(p => p.Value).Distinct().Select(p =>
            new OrgStructureHierarchyKeyDto(p, null, null)).ToArray();
        
        var settings = await _allocationSettingsService.GetSettingsOrDefault(cancellationToken);
        
        var allocatedFtes = await CalculateAllocatedFtes(orgStructure, orgStructureKeys, settings, processMapIds, user, cancellationToken);
        var availableFtes = await CalculateAvailableFtes(orgStructure, orgStructureKeys, settings, cancellationToken);

        var result = new Dictionary<string, AllocationSummaryDto[]>(nestedOrgStructureKeys.Count);

        foreach (var item in nestedOrgStructureKeys)
        {
            result[item.Key] = item.Value.Select(p =>
            {
                // Matched by unit id alone, because these keys carry no position or field.
                var allocatedItem = allocatedFtes.First(x => x.Key.OrgStructureId == p);
                var availableItem = availableFtes.First(x => x.Key.OrgStructureId == p);

                return BuildSummary(new OrgStructureHierarchyKeyDto(p, null, null)
                    , allocatedItem, availableItem);
            }).ToArray();
        }
        
        return result;
    }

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
        // The position id is kept in the key, so a parent is identified by unit and position
        // together.
        keysFrom.AddRange(orgStructureParentKeys.Select(p => new OrgStructureHierarchyKeyDto(p.OrgStructureId, p.PositionId, null)));
        await EnsureOrgStructureKeysExist(orgStructure, keysFrom, cancellationToken);

        var orgStructureKeys =
            await GetOrgStructureChildrenByParents(orgStructure, orgStructureParentKeys, cancellationToken);

        // Children shared by several parents are calculated once and then reused for each parent.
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

    public async Task<AllocationSearchResultDto> SearchByMapTitle(string title, UserDto user,
        CancellationToken cancellationToken = default)
    {
        title = title.Trim();

        SearchOwnerDto[] ownerMatches = [];

        return new AllocationSearchResultDto(ownerMatches, null);
    }
    
    private async Task<Dictionary<OrgStructureHierarchyKeyDto, HashSet<Guid>>> ComputeForbiddenMapIds(
        IReadOnlyCollection<OrgStructureHierarchyKeyDto> targetKeys,
        IReadOnlyCollection<AllocationBindMapDto> bindActions,
        IReadOnlyCollection<AllocationUnbindMapDto> unbindActions,
        OrganizationalStructure orgStructure,
        AllocationSettingsDto settings,
        CancellationToken cancellationToken)
    {
        // The baseline passes neither map ids nor a user. It therefore sees every binding of the
        // keys, whoever owns the map.
        var baseline = await CalculateAllocatedFtes(orgStructure, targetKeys, settings, null, null, cancellationToken);

        var result = targetKeys.ToDictionary(p => p, _ => new HashSet<Guid>());
        
        foreach (var target in targetKeys)
        {
            var current = baseline.Where(p => p.Key == target).Select(p => p.ProcessMapId).ToHashSet();

            var bindByKey = bindActions
                .Where(p => p.TargetKey == target)
                .Select(p => p.MapId)
                .ToHashSet();

            var unbindByKey = unbindActions
                .Where(p => p.SourceKey == target)
                .Select(p => p.MapId)
                .ToHashSet();
            
            var effective = new HashSet<Guid>(current);
            // Unbinds are applied before binds, so a map that appears in both lists ends up bound.
            foreach (var mapId in unbindByKey)
            {
                effective.Remove(mapId);
            }
            
            foreach (var mapId in bindByKey)
            {
                effective.Add(mapId);
            }
            
            // The forbidden set starts as the effective set. Every map that stays bound, or
            // becomes bound after the pending actions, is reported as forbidden for this target.
            var forbiddenIds = effective.ToHashSet();

            // The available values are computed for all keys, but only the current target's entry
            // is read below.
            var availableItems = await CalculateAvailableFtes(orgStructure, targetKeys, settings, cancellationToken);

            var fieldValueByField = availableItems.First(p => p.Key == target).FieldValue;

            // This loop only compares against the other keys in targetKeys. GetForbiddenMapIds
            // passes a single key, so there the loop never runs and the result is just the
            // effective set.
            foreach (var sourceKey in targetKeys.Where(p => p != target))
            {
                // A target with no available field value never inherits forbidden maps from its
                // parent or child keys.
                if (fieldValueByField != null
                    && (IsEnabledForbidden(target, sourceKey, AllocationSettingKey.AllocationForbiddenBindByChild, settings)
                        || IsEnabledForbidden(sourceKey, target, AllocationSettingKey.AllocationForbiddenBindByParent, settings))
                    )
                {
                    var sourceItems = baseline.Where(p => p.Key == sourceKey);
                    foreach (var mapItem in GetForbiddenMapIdsByAlertLevel(sourceItems, fieldValueByField.Value, settings))
                    {
                        forbiddenIds.Add(mapItem);
                    }
                }
            }
            
            result[target] = forbiddenIds;
        }

        return result;
    }

    private async Task<IReadOnlyCollection<OrgStructureAllocatedFteByKey>> CalculateAllocatedFtes(
        OrganizationalStructure orgStructure, IReadOnlyCollection<OrgStructureHierarchyKeyDto> keys,
        AllocationSettingsDto settings,
        Guid[]? processMapIds, UserDto? user, CancellationToken cancellationToken)
    {
        // Materialised once so the repeated enumeration below sees the same keys in the same
        // order.
        keys = keys.ToArray();
        String[] orgStructureIds = [..keys.Select(p => p.OrgStructureId)];

        var vacantFields = await GetVacantFields(cancellationToken);
        var fieldStats = new Dictionary<Guid, (string? state, int used, int targetAlert, int vacantAlert)>();

        // With no vacant fields there is nothing to count, and fieldStats stays empty.
        if (vacantFields.Length > 0)
        {
            var stats = await _db.Set<OrgStructureFteField>().AsNoTracking()
                .Where(p => orgStructureIds.Contains(p.OrgStructureId))
                .Where(p => vacantFields.Select(f => f.Id).Contains(p.FieldId))
                .Select(p => new
                {
                    p.Id,
                    p.State,
                    p.OrgStructure.Quantity,
                    p.OrgStructure.TargetAlertLevel,
                    p.OrgStructure.VacantAlertLevel
                }).ToArrayAsync(cancellationToken);

            var ids = stats.Select(p => p.Id).ToArray();

            // Distinct on the field and map pair, so a map bound several times through the same
            // field is counted once.
            var used = (await _db.Set<OrgStructureProcessMapField>().AsNoTracking()
                .Where(p => ids.Contains(p.SelectedOrgStructureFteFieldId))
                .Where(p => processMapIds == null || processMapIds.Contains(p.OrgStructure.ProcessMapId))
                .Select(p => new { p.SelectedOrgStructureFteFieldId, p.OrgStructure.ProcessMapId })
                .Distinct()
                .ToArrayAsync(cancellationToken)).GroupBy(p => p.SelectedOrgStructureFteFieldId)
                .ToDictionary(k => k.Key, v => v.Count());

            // Stores Quantity minus the number of distinct maps bound to this field. For example,
            // a quantity of 5 with 2 bound maps gives 3. The value goes below zero when more maps
            // are bound than the quantity allows.
            fieldStats = stats.ToDictionary(p => p.Id,
                p => (p.State, p.Quantity - (used.TryGetValue(p.Id, out var u) ? u : 0), p.TargetAlertLevel,
                    p.VacantAlertLevel));
        }

        var mapIdQuery = _db.OrgStructureProcessMapFields.AsNoTracking()
            .Where(p => orgStructureIds.Contains(p.OrgStructureId));

        // An explicit map id filter takes precedence over the ownership filter. Owner filtering
        // applies only to a non-admin user when no ids are given. A null user or an admin sees all
        // bindings.
        if (processMapIds != null)
        {
            mapIdQuery = mapIdQuery.Where(p => processMapIds.Contains(p.OrgStructure.ProcessMapId));
        }
        else if (user != null && ! user.IsAdmin && ! user.IsSuperAdmin)
        {
            mapIdQuery = mapIdQuery.Where(p => p.OrgStructure.ProcessMap.OwnerId == user.UserId);
        }

        var items = await mapIdQuery.Select(p => new
        {
            p.OrgStructureId,
            p.SelectedOrgStructureFteFieldId,
            ProcessMapId = p.OrgStructure.ProcessMapId,
            OwnerId = p.OrgStructure.ProcessMap.OwnerId,
            FieldName = p.SelectedOrgStructureFteField.Field.Name,
            FieldAlias = p.SelectedOrgStructureFteField.Field.Alias,
            FieldValue = p.SelectedOrgStructureFteField.FieldValue,
            FieldValueType = p.SelectedOrgStructureFteField.FieldValueType,
            FieldValueRangeStart = p.SelectedOrgStructureFteField.FieldValueRangeStart,
            FieldValueRangeEnd = p.SelectedOrgStructureFteField.FieldValueRangeEnd
        }).ToArrayAsync(cancellationToken);

        return keys.Select(key =>
        {
            // A key with neither name nor alias yields no fields. A key with a name yields exactly
            // the field it carries. A key with only an alias yields one entry per vacant field,
            // taken from this unit's bindings or left without a value.
            IEnumerable<(string? Name, string? Alias, string FieldValue, FteFieldValueType FieldValueType,
                decimal? FieldValueRangeStart, decimal? FieldValueRangeEnd)> rawFields =
                key.FieldName == null && key.FieldAlias == null
                    ? Enumerable.Empty<(string? Name, string? Alias, string FieldValue, FteFieldValueType FieldValueType,
                        decimal? FieldValueRangeStart, decimal? FieldValueRangeEnd)>()
                    : key.FieldName != null
                        ? new[]
                        {
                            (
                                Name: key.FieldName, Alias: key.FieldAlias, FieldValue: key.FieldValue!,
                                FieldValueType: key.FieldValueType ?? FteFieldValueType.Value, key.FieldValueRangeStart,
                                key.FieldValueRangeEnd
                            )
                        }
                        : vacantFields.Select(field =>
                        {
                            // Only the first binding of this unit with a matching field name is
                            // used, even if several maps bind that field.
                            var item = items.FirstOrDefault(p => p.OrgStructureId == key.OrgStructureId
                                                                 && p.FieldName == field.Name);
                            return item == null
                                ? (field.Name, field.Alias, FieldValue: (string?)null, FieldValueType: FteFieldValueType.Value, FieldValueRangeStart: (decimal?)null, FieldValueRangeEnd: (decimal?)null)
                                : (item.FieldName, item.FieldAlias, item.FieldValue, item.FieldValueType,
                                    item.FieldValueRangeStart, item.FieldValueRangeEnd);
                        });

            var normalizedFields = NormalizeFields(rawFields, vacantFields);
            IReadOnlyCollection<OrgStructureAllocatedFteField> fields =
                normalizedFields.Select(p =>
                {
                    // A field with no id, or without stats for these units, falls back to InActive
                    // with all counts at zero. The same happens for every field when no vacant
                    // fields exist, because the stats queries are skipped.
                    var stat = p.Id.HasValue && fieldStats.TryGetValue(p.Id.Value, out var s)
                        ? s
                        : (state: "InActive", used: 0, targetAlert: 0, vacantAlert: 0);
                    return new OrgStructureAllocatedFteField(p.Id, p.Name, p.Title, p.FieldValue, p.FieldValueType,
                        p.FieldValueRangeStart, p.FieldValueRangeEnd, stat.state, stat.used,
                        stat.targetAlert, stat.vacantAlert);
                }).ToArray();

            IReadOnlyCollection<AllocatedHierarchyItem> mapIds;

            if (processMapIds != null)
            {
                mapIds = items.Where(p => p.OrgStructureId == key.OrgStructureId).Select(p =>
                    new AllocatedHierarchyItem(p.ProcessMapId, p.OwnerId, p.SelectedOrgStructureFteFieldId,
                        p.FieldName!)).ToArray();
            }
            else if (user != null && ! user.IsAdmin && ! user.IsSuperAdmin)
            {
                mapIds = items.Where(p => p.OrgStructureId == key.OrgStructureId).Select(p =>
                    new AllocatedHierarchyItem(p.ProcessMapId, p.OwnerId, p.SelectedOrgStructureFteFieldId, p.FieldName!)
                ).ToArray();
            }
            else
            {
                // Only this branch collapses bindings to one entry per map. The two branches above
                // keep one entry per binding, so mapIds.Count can exceed the number of distinct
                // maps there.
                mapIds = items.Where(t => t.OrgStructureId == key.OrgStructureId).DistinctBy(t => t.ProcessMapId).Select(i => new AllocatedHierarchyItem(i.ProcessMapId, i.OwnerId, 
                    i.SelectedOrgStructureFteFieldId, i.FieldName!))
                    .ToArray();
            }

            // The first count is binding entries, then distinct maps, then distinct owners. A null
            // UseForAllocation counts as enabled, because only an explicit false disables it.
            return new OrgStructureAllocatedFteByKey(key, mapIds.Count, mapIds.DistinctBy(p => p.ProcessMapId).Count(),
                mapIds.DistinctBy(p => p.ProcessMapOwnerId).Count(), key.UseForAllocation !=  false, mapIds.DistinctBy(p => p.ProcessMapId).Select(p => p.ProcessMapId).ToArray(), mapIds.DistinctBy(p => p.ProcessMapOwnerId).Select(p => p.ProcessMapOwnerId).ToArray(),
                fields);
        }).ToArray();
    }
}
