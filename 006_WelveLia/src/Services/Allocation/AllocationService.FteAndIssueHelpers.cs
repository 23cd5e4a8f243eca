/*
 * Supplies the allocation service's helper steps: finding the direct children of org units with
 * raw SQL, keeping only the map ids a user may read, building FTE summaries and load percentages,
 * converting percent input to FTE, producing validation issues for allocation entries, and adding
 * process numbers to map hierarchy info. The validation finders all take entries already tagged
 * with an org unit path. Two of them look up available FTE by that path, so every entry path must
 * be a key in that dictionary. Summaries and the total-load check share one load-percent
 * calculation, so both round the same way.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Common.Extensions;
using WelveLia.Domain.ProcessModeling.Entities.Allocation;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Extensions;
using WelveLia.ViewModels.Allocation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.Services.Allocation;

public partial class AllocationService : IAllocationService, IScopedService
{
    /// <summary>
    /// Returns each requested org unit id mapped to the ids of its direct children. Ids without
    /// children map to an empty array.
    /// </summary>
    private async Task<Dictionary<string, string[]>> GetNestedOrgStructureKeysByParents(
        OrganizationalStructure orgStructure,
        IReadOnlyCollection<string> orgStructureIds,
        CancellationToken cancellationToken)
    {
        // With no ids there is nothing to look up, so no query is built or run.
        if (orgStructureIds.IsEmpty())
        {
            return [];
        }

        var queryContext = OhsEmployeeQueryContext.From(orgStructure, null);
        // When the query context builds no SQL, nothing runs and every requested id gets no
        // children.
        string? sql = queryContext.BuildDirectChildrenQuery(orgStructureIds);
        if (sql is null)
        {
            return orgStructureIds.ToDictionary(id => id, _ => Array.Empty<string>());
        }

        OrgUnitParentChildRow[] rows = await _db.Database
        .SqlQueryRaw<OrgUnitParentChildRow>(sql)
        .ToArrayAsync(cancellationToken);

        // Groups the raw parent/child rows once so each requested id is resolved with a single
        // lookup.
        Dictionary<string, string[]> byParent = rows
            .GroupBy(r => r.ParentId)
            .ToDictionary(g => g.Key, g => g.Select(r => r.Id).ToArray());

        // The result is keyed by the requested ids rather than the rows. Rows whose parent was not
        // requested are dropped, and a repeated requested id makes ToDictionary throw.
        return orgStructureIds.ToDictionary(
            id => id,
            id => byParent.TryGetValue(id, out var children) ? children : []);
    }

    /// <summary>
    /// Keeps only those requested map ids which the user is allowed to read.
    /// </summary>
    private async Task<HashSet<Guid>> FilterReadableMapIds(UserDto user, IEnumerable<Guid> mapIds, CancellationToken cancellationToken)
    {
        // Duplicates are removed before the ids become strings, so each map is checked once.
        string[] distinctIds = [.. mapIds
            .Distinct()
            .Select(mapId => mapId.ToString())];

        // Empty input returns an empty set without calling the access evaluation service.
        if (distinctIds.IsEmpty())
        {
            return [];
        }

        IReadOnlyCollection<Guid> readableIds = await _accessEvaluationService.FilterReadableResources<Guid>(
            user,
            AccessRuleResourceType.Map,
            distinctIds,
            false,
            cancellationToken);

        // Copying into a HashSet gives callers constant-time membership checks and collapses any
        // repeated ids.
        var readableSet = new HashSet<Guid>();
        foreach (Guid id in readableIds)
        {
            readableSet.Add(id);
        }

        return readableSet;
    }

    private static AllocationSummaryDto BuildSummary(OrgStructureHierarchyKeyDto key, OrgStructureAllocatedFteByKey allocated, OrgStructureAvailableFteByKey available)
    {
        // When access is denied, only the available FTE is exposed. Allocated FTE, load and
        // allocation count stay null.
        if (allocated.IsAccessDenied)
        {
            return new AllocationSummaryDto(
                key,
                AllocatedFte: null,
                AvailableFte: available.Fte,
                LoadPercent: null,
                NumberOfAllocations: null,
                IsAccessDenied: true);
        }

        return new AllocationSummaryDto(
                key,
                AllocatedFte: allocated.Fte,
                AvailableFte: available.Fte,
                LoadPercent: CalculateFteLoadPercent(allocated.Fte, available.Fte),
                NumberOfAllocations: allocated.NumberOfAllocations,
                IsAccessDenied: false);
    }

    /// <summary>
    /// Rounds to a whole percent with Math.Round's default to-even midpoint rule. For example, 1.5
    /// allocated of 2 available gives 75, and 0.125 of 1 gives 12.5, which becomes 12.
    /// </summary>
    private static int CalculateFteLoadPercent(decimal allocated, decimal available)
    {
        // Zero available FTE yields 0 instead of a division by zero.
        if (available == 0m)
        {
            return 0;
        }

        return (int)Math.Round((allocated / available) * 100m);
    }

    /// <summary>
    /// Percent input is turned into FTE against the available FTE of the matching key. First throws
    /// if availableFtes has no entry for that key.
    /// </summary>
    private static decimal ConvertFteByInputFormat(decimal value, AllocationInputFormat inputFormat, OrgStructureHierarchyKeyDto key, IReadOnlyCollection<OrgStructureAvailableFteByKey> availableFtes)
    {
        decimal actualFte = inputFormat switch
        {
            AllocationInputFormat.Fte => value,
            AllocationInputFormat.LoadPercent => CalculateFteByFteLoadPercent(value, availableFtes.First(p => p.Key == key).Fte),
            _ => throw new ArgumentOutOfRangeException(nameof(inputFormat))
        };

        return actualFte;
    }

    /// <summary>
    /// Inverse of the load percent, without rounding: 50 percent of 4 available gives 2.
    /// </summary>
    private static decimal CalculateFteByFteLoadPercent(decimal loadPercent, decimal available)
    {
        return loadPercent * available / 100m;
    }

    /// <summary>
    /// Each entry with exactly zero FTE becomes its own critical issue carrying that entry.
    /// </summary>
    private static InternalRawAllocationValidationIssue[] FindFteNotSetIssues(InternalAllocationValidationEntryWithOrgUnitPath[] entries)
    {
        return [.. entries
            .Where(p => p.FteValue == 0)
            .Select(p => new InternalRawAllocationValidationIssue(
                AllocationIssueType.Critical,
                AllocationIssueCode.FteNotSet,
                p.OrgUnitPath,
                p))
        ];
    }

    private static InternalRawAllocationValidationIssue[] FindFteExceedsAvailableIssues(
        InternalAllocationValidationEntryWithOrgUnitPath[] entries,
        Dictionary<LTree, decimal> availableFteByPath)
    {
        // Only positive values are compared, so zero entries are reported by the not-set check
        // instead. The indexer throws if an entry path is missing from availableFteByPath.
        return [.. entries
            .Where(p => p.FteValue > 0
                && p.FteValue > availableFteByPath[p.OrgUnitPath])
            .Select(p => new InternalRawAllocationValidationIssue(
                AllocationIssueType.Warning,
                AllocationIssueCode.FteExceedsAvailable,
                p.OrgUnitPath,
                p))
        ];
    }

    private static InternalRawAllocationValidationIssue[] FindTotalLoadExceeds100Issues(InternalAllocationValidationEntryWithOrgUnitPath[] entries, Dictionary<LTree, decimal> availableFteByPath)
    {
        // Positive entries are summed per org unit path. One warning per path is raised, with no
        // single entry attached.
        return [.. entries
            .Where(p => p.FteValue > 0)
            .GroupBy(p => p.OrgUnitPath)
            .Where(p =>
            {
                decimal allocatedFte = p.Sum(x => x.FteValue);
                decimal available = availableFteByPath[p.Key];
                // Because the sum is rounded first, a load of 100.4 percent rounds to 100 and is
                // not flagged. Something like 0.6 plus 0.6 against 1 available gives 120 and is
                // flagged.
                int loadPercent = CalculateFteLoadPercent(allocatedFte, available);

                return loadPercent > 100;
            })
            .Select(p => new InternalRawAllocationValidationIssue(
                AllocationIssueType.Warning,
                AllocationIssueCode.TotalLoadExceeds100,
                p.Key,
                null))
        ];
    }

    private static InternalRawAllocationValidationIssue[] FindFteChildrenMismatchIssues(InternalAllocationValidationEntryWithOrgUnitPath[] entries)
    {
        // Parent and child entries are only matched within the same org unit path. Zero-FTE
        // entries are dropped, so they count neither as children nor as parents.
        var entriesByParentOrgPath = entries
            .Where(e => e.FteValue > 0)
            .GroupBy(e => e.OrgUnitPath);

        var issues = new List<InternalRawAllocationValidationIssue>();

        foreach (var parentEntryGroup in entriesByParentOrgPath)
        {
            foreach (var parent in parentEntryGroup)
            {
                // Each positive entry acts as a parent for the entries whose process path is
                // directly below its own.
                var children = parentEntryGroup
                    .Where(p => p.ProcessPath.IsDirectChildOf(parent.ProcessPath))
                    .ToArray();

                // Entries with no direct children, such as leaf processes, have nothing to balance
                // and are skipped.
                if (children.IsEmpty())
                {
                    continue;
                }

                decimal childrenFte = children.Sum(c => c.FteValue);

                // Decimals are compared exactly. A parent of 1.0 with children 0.4 and 0.5 (sum
                // 0.9) raises a critical issue on the parent.
                if (childrenFte != parent.FteValue)
                {
                    issues.Add(new InternalRawAllocationValidationIssue(
                        AllocationIssueType.Critical,
                        AllocationIssueCode.FteChildrenMismatch,
                        parent.OrgUnitPath,
                        parent));
                }
            }
        }

        return issues.ToArray();
    }

    private async Task<IReadOnlyCollection<AllocatedMapHierarchyInfoDto>> EnrichWithProcessNumber(
        IReadOnlyCollection<AllocatedMapHierarchyInfoDto> items,
        CancellationToken cancellationToken)
    {
        // Fetch all product hierarchy paths and identifiers in one query, then compute the full process number.
        var allHierarchyItems = await _db.ProductHierarchies
            .AsNoTracking()
            .OrderBy(h => h.Path)
            .ToArrayAsync(cancellationToken);

        // Keyed by MapId, so a map appearing in two hierarchy rows would make ToDictionary throw.
        Dictionary<Guid, byte> levelByMapId = allHierarchyItems.ToDictionary(h => h.MapId, h => h.Level);

        Dictionary<Guid, string?> identifierByMapId = allHierarchyItems
            .ToDictionary(h => h.MapId, h => h.Identifier);
        Dictionary<Guid, string> autoIdentifierByMapId = TreeQueryService.ComputeAutoIdentifiers(allHierarchyItems);

        Dictionary<Guid, Microsoft.EntityFrameworkCore.LTree> pathByMapId = allHierarchyItems
            .ToDictionary(h => h.MapId, h => h.Path);

        var enrichedItems = new List<AllocatedMapHierarchyInfoDto>();

        // Check each map and build a new dto with the processNumber set when a hierarchy path is found.
        enrichedItems.AddRange(items.Select(p =>
        {
            // Maps with no hierarchy row are returned unchanged, without a process number.
            if (!pathByMapId.TryGetValue(p.Map.Id, out var path))
            {
                return p;
            }

            string processNumber = TreeQueryService.ComputeProcessNumber(path, p.Map.Level, levelByMapId, identifierByMapId, autoIdentifierByMapId);

            // The with-expressions build new records, leaving the input items untouched. An empty
            // computed number is stored as null.
            return p with { Map = p.Map with { ProcessNumber = string.IsNullOrEmpty(processNumber) ? null : processNumber } };
        }));

        return enrichedItems.AsReadOnly();
    }
}
