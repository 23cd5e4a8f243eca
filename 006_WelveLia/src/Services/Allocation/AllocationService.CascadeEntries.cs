/*
 * Builds, for one map and a user, the list of allocation entries on that map and on its descendant
 * maps in the product hierarchy that the user may read. The org structure and the map's hierarchy
 * path are loaded first. Descendant maps that have allocations are then filtered by access.
 * Distinct org unit paths are resolved to named DTOs and to available FTE figures. Each entry is
 * projected with a load percent computed from its FTE value.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Common.Extensions;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Common.Extensions;
using WelveLia.Domain.ProcessModeling.Entities.Allocation;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;
using WelveLia.Shared.Extensions;
using WelveLia.Shared.Models;
using WelveLia.ViewModels.Allocation;

namespace WelveLia.Services.Allocation;

public partial class AllocationService : IAllocationService, IScopedService
{
    /// <inheritdoc />
    public async Task<IReadOnlyCollection<CascadeAllocationEntryDto>> GetCascadeAllocationEntriesFillableByUser(Guid mapId, UserDto user, CancellationToken cancellationToken)
    {
        // The org structure is later passed to CalculateAvailableFtes; if it is missing, the
        // method throws a business validation error before any map is queried.
        var orgStructure = await organizationalStructureQueryService.GetOrgStructureWithParentAndChildAndFieldsAsync(cancellationToken);
        if (orgStructure == null)
        {
            throw new BusinessValidationException(localizer["Allocation_OrgStructureNotFound"]);
        }

        // Only the requested map's path is read here; a map without a hierarchy row ends in
        // NotFoundException.
        var hierarchy = await projectionDbContext.ProductHierarchies
            .Where(p => p.MapId == mapId)
            .Select(p => new { p.MapId, p.Path })
            .FirstOrDefaultAsync(cancellationToken) ?? throw new NotFoundException(localizer["MapNotFound"]);

        // The requested map is matched by id next to its descendants, and maps with no allocation
        // entries are dropped in the query, so they never reach the access check.
        var hierarchies = await projectionDbContext.ProductHierarchies
            .Where(p => (p.Path.IsDescendantOf(hierarchy.Path) ||
                         p.MapId == mapId) &&
                        p.Map.AllocationEntries.Count > 0)
            .Select(p => new
            {
                p.MapId,
                p.Map.Title,
                Allocations = p.Map.AllocationEntries.Select(o => new { o.Id, o.OrgUnitPath, o.FteValue }).ToArray()
            })
            .ToArrayAsync(cancellationToken);

        // Map ids go in as strings and readable ids come back as Guids; the next line drops
        // entries on maps the user cannot read.
        var availableMapIds = await accessEvaluationService.FilterReadableResources<Guid>(
            user,
            AccessRuleResourceType.Map,
            [.. hierarchies.Select(p => p.MapId.ToString())],
            false,
            cancellationToken);

        var filteredHierarchies = hierarchies.Where(p => availableMapIds.Contains(p.MapId)).ToArray();

        // Each path becomes an initial DTO holding only the keys split from it; DistinctBy keeps
        // the first row per path, so names are requested once per org unit.
        var uniqueOrgUnits = filteredHierarchies
            .SelectMany(p => p.Allocations.Select(o => new
            {
                o.OrgUnitPath,
                InitialOrgUnit = new OrgStructurePropertyDto(
                    string.Empty,
                    Array.Empty<string>(),
                    o.OrgUnitPath.SplitIntoOrgStructureKeys()
                        .Select(k => new KeyValuePair<Guid, string>(k.Item1, k.Item2))
                        .ToList(),
                    null)
            }).ToArray())
            .DistinctBy(p => p.OrgUnitPath)
            .ToArray();

        // An empty set skips the service call and gives an empty result.
        var orgUnitsWithNames = uniqueOrgUnits.IsEmpty()
            ? []
            : await orgStructurePropertyService.RefreshOrgStructNamesForValuesAsync(
                uniqueOrgUnits.Select(p => p.InitialOrgUnit).ToList(), cancellationToken);

        // The same distinct paths become hierarchy keys for the FTE lookup; with none, no FTE
        // calculation runs.
        var uniqueOrgStructures = filteredHierarchies.SelectMany(p => p.Allocations).Select(p => p.OrgUnitPath).Distinct()
            .Select(OrgStructureHierarchyKeyDto.FromLTree).ToArray();

        var settings = await settingsService.GetSettingsOrDefault(cancellationToken);
        var availableFtes = uniqueOrgStructures.IsEmpty()
            ? []
            : await CalculateAvailableFtes(orgStructure, uniqueOrgStructures, settings, cancellationToken);

        return new List<CascadeAllocationEntryDto>(filteredHierarchies.SelectMany(p => p.Allocations.Select(k =>
        {
            // Matching compares the ordered Guid keys of the path; an entry with no match gets an
            // empty DTO below.
            var orgUnit = orgUnitsWithNames.FirstOrDefault(o =>
                o.SelectedEntity!.Select(x => x.Key).SequenceEqual(k.OrgUnitPath.SplitIntoOrgStructureKeys().Select(x => x.Item1)));

            // When no available FTE exists for the entry's key, 0 is passed as the available
            // amount.
            return new CascadeAllocationEntryDto(
                k.Id, orgUnit ?? new OrgStructurePropertyDto(string.Empty, null, null),
                k.FteValue,
                CalculateFteLoadPercent(k.FteValue, availableFtes.FirstOrDefault(o => o.Key == OrgStructureHierarchyKeyDto.FromLTree(k.OrgUnitPath))?.Fte ?? 0),
                p.MapId, p.Title);
        })));
    }
}
