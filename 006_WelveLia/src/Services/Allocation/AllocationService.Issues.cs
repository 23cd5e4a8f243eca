/*
 * Builds the allocation validation issues for a set of process maps, as seen by one user. It loads
 * allocation settings and the org structure, then reads allocation entries filtered by minimum
 * process level and map ids, and applies the settings' hide filter. Available FTE is computed per
 * org unit, and four issue finders run over the entries. Issues on org units linked to any map the
 * user cannot read are removed, and the remaining units get display names before being turned into
 * DTOs. An empty collection is returned whenever a stage leaves nothing.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Exceptions;
using WelveLia.ViewModels.Allocation;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Common;
using WelveLia.Domain.ProcessModeling.Entities.Allocation;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Domain.Common.Extensions;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.DTOs.ProcessModeling.Properties;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;
using WelveLia.Shared.Extensions;
using WelveLia.Shared.Interfaces;
using System.Linq.Expressions;

namespace WelveLia.Services.Allocation;

public partial class AllocationService : IAllocationService, IScopedService
{
    public async Task<IReadOnlyCollection<AllocationIssueDto>> GetIssues(
        Guid[] processMapIds, UserDto user, CancellationToken cancellationToken)
    {
        var allocationSettings = await _allocationSettingService.GetSettingsOrDefault(cancellationToken);
        var orgStructure = await _orgStructureRead.GetOrgStructureWithParentAndChildAndFieldsAsync(cancellationToken);
        // The org structure is required for the FTE lookups, so its absence raises a localized
        // business validation exception instead of returning no issues.
        if (orgStructure == null)
            throw new BusinessValidationException(_localizer["Allocation_OrgStructureNotFound"]);

        var mediumEntries = await ApplyAllocationEntryFilter(allocationSettings.MinProcessLevelNumber, processMapIds)
            .Select(p => new InternalAllocationValidationEntryWithOrgUnitPath(
                p.OrgUnitPath, p.FteValue, p.Map.Id, p.Map.Title, p.Map.ProductHierarchy.Path, p.Map.Level))
            .ToArrayAsync(cancellationToken);

        // The hide filter runs on the loaded array, so it applies in memory after the database
        // query.
        mediumEntries = mediumEntries.Where(AllocationFilterExpressionsUtilsInternal.HideEntries(allocationSettings)).ToArray();

        if (mediumEntries.IsEmpty())
            return [];

        // Paths are made distinct so each org unit gets one hierarchy key and one FTE lookup,
        // however many maps it appears on.
        var orgUnitPaths = mediumEntries.Select(entry => entry.OrgUnitPath).Distinct().ToArray();
        var pathByKey = orgUnitPaths.Select(p => new { Key = OrgStructureHierarchyKeyDto.FromLTree(p), Value = p }).ToArray();

        var availableFtes = await CalculateAvailableFtes(
            orgStructure, pathByKey.Select(p => p.Key).ToArray(), allocationSettings, cancellationToken);
        // ToDictionary throws if two results resolve to the same path, so each available FTE key
        // must map to a distinct path.
        var fteByPath = availableFtes.ToDictionary(x => KeyPath(orgStructure, x.Key), x => x.Fte);

        // The finders' order sets the order of issues in the result.
        var rawIssues = new List<InternalRawAllocationValidationIssue>();
        rawIssues.AddRange(FindFteNotSetIssues(mediumEntries));
        rawIssues.AddRange(FindFteExceedsAvailableIssues(mediumEntries, fteByPath));
        rawIssues.AddRange(FindTotalLoadExceeds100Issues(mediumEntries, fteByPath));
        rawIssues.AddRange(FindFteChildrenMismatchIssues(mediumEntries));

        IReadOnlyCollection<InternalRawAllocationValidationIssue> issues = rawIssues;
        if (issues.IsEmpty())
            return [];

        var readableMapIds = await FilterReadableMapIds(user, mediumEntries.Select(entry => entry.MapId), cancellationToken);
        // A unit is hidden when at least one of its entries belongs to an unreadable map; for unit
        // A with readable M1 and unreadable M2, A is hidden and its M1 issues go too.
        var hiddenOrgUnitPaths = mediumEntries.Where(item => !readableMapIds.Contains(item.MapId)).Select(entry => entry.OrgUnitPath.ToString()).Distinct().ToArray();

        // An issue is dropped whole if its unit is hidden.
        var visibleIssues = issues.Where(issue => !hiddenOrgUnitPaths.Contains(issue.OrgUnitPath.ToString())).ToArray();

        if (visibleIssues.IsEmpty())
            return [];

        var orgUnitPathsForDisplay = visibleIssues.Select(i => i.OrgUnitPath).Distinct().ToArray();
        // Each path is sent as a property DTO carrying only its split keys, so the service can
        // fill in current names.
        var orgUnitsWithNames = await _orgStructurePropertyService.RefreshOrgStructNamesForValuesAsync(orgUnitPathsForDisplay.Select(path => new OrgStructurePropertyDto(
            MainValue: string.Empty,
            AdditionalValue: [],
            SelectedEntity: path.SplitIntoOrgStructureKeys().Select(k => new KeyValuePair<Guid, string>(k.Key, k.Value)).ToList(),
            SelectedBusinessRoleId: null
        )).ToList(), cancellationToken);
        // Matching is by key sequence; a path with no match maps to null, which the null-forgiving
        // lookup below passes on unchanged.
        var orgUnitDtoByPath = orgUnitPathsForDisplay
            .Select(path => new
            {
                Path = path,
                OrgStructureProperty = orgUnitsWithNames.FirstOrDefault(o => o.SelectedEntity!.Select(l => l.Key)
                    .SequenceEqual(path.SplitIntoOrgStructureKeys().Select(k => k.Key)))
            })
            .ToDictionary(k => k.Path, v => v.OrgStructureProperty);

        var result = new List<AllocationIssueDto>();
        result.AddRange(visibleIssues.Select(issue => new AllocationIssueDto(
            issue.IssueType, issue.IssueCode, orgUnitDtoByPath.GetValueOrDefault(issue.OrgUnitPath)!,
            issue.Entry == null ? null : new AllocatedMapItemDto(issue.Entry.MapId, issue.Entry.MapTitle, issue.Entry.ProcessLevel))));

        return result;
    }
}
