/*
 * Searches allocation entries whose map title contains the given text, keeps only those whose maps
 * the user can read, and attaches named org structure data to each entry's org unit path. Column
 * headers come from the org structure's data sets with display order 1 to 3. Matching rows are
 * loaded, filtered by read access, and their distinct paths are named through the data set facade
 * and matched back to the rows by key sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Application.Exceptions;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Common.Extensions;
using WelveLia.Domain.ProcessModeling.Entities.Allocation;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;
using WelveLia.ViewModels.Allocation;

namespace WelveLia.Services.Allocation
{
    public partial class AllocationService : IAllocationService, IScopedService
    {
        public async Task<AllocationSearchResultDto> SearchByProcessLevelAsync(string? title, UserDto user, CancellationToken cancellationToken)
        {
            {
                // A null, empty or whitespace-only title is rejected before any data is loaded.
                if (string.IsNullOrWhiteSpace(title))
                    throw new BusinessValidationException(_localizer["Allocation_InvalidSearchTitle"]);

                var orgStructure = await _orgStructureService.GetOrgStructureWithParentAndChildAndFieldsAsync(cancellationToken)
                    ?? throw new BusinessValidationException(_localizer["Allocation_OrgStructureNotFound"]);

                // Only data sets with display order 1, 2 or 3 become headers, sorted by that
                // order; any other order is ignored.
                var orderedLevelFields = orgStructure.DataSets
                    .Where(p => p.DisplayOrder is 1 or 2 or 3)
                    .OrderBy(p => p.DisplayOrder)
                    .ToArray();

                var levelHeaders = orderedLevelFields
                    .Select(p => p.Name)
                    .ToArray();

                var settings = await _settingsService.GetSettingsOrDefault(cancellationToken);
                // The match is case-insensitive because both sides are lowered, so "ab" finds a
                // title "xABy". Rows with a null map title never match.
                var rows = await ApplyAllocationEntryFilter(settings.MinProcessLevelNumber, null)
                    .Where(p => p.Map.Title != null && p.Map.Title.ToLower().Contains(title.ToLower()))
                    .Select(p => new
                    {
                        p.Id,
                        p.OrgUnitPath,
                        Map = new AllocatedMapItemDto(p.Map.Id, p.Map.Title, p.Map.Level, null, null)
                    })
                    .ToArrayAsync(cancellationToken: cancellationToken);

                // Read access is checked in one call for all map ids, and the result is then
                // applied in memory.
                var readableMapIds = await FilterReadableMapIds(user, rows.Select(entry => entry.Map.Id), cancellationToken);
                var accessibleRows = rows
                    .Where(entry => readableMapIds.Contains(entry.Map.Id))
                    .ToArray();

                // With no readable rows, the headers are still returned, so the caller always gets
                // the columns.
                if (!accessibleRows.Any())
                {
                    return new AllocationSearchResultDto(
                        levelHeaders,
                        Array.Empty<AllocationSearchRowDto>());
                }

                // Distinct keeps each path only once, so the name lookup and the dictionary keys
                // below have no duplicates.
                var orgUnitPaths = accessibleRows
                    .Select(p => p.OrgUnitPath)
                    .Distinct()
                    .ToArray();

                // Each path's keys become the selected entities of an otherwise empty property, so
                // the facade can fill in the names.
                var orgUnitByPath = orgUnitPaths
                    .Select(p => new OrgStructurePropertyDto(
                        MainValue: string.Empty,
                        AdditionalValue: Array.Empty<string>(),
                        SelectedEntity: p.SplitIntoOrgStructureKeys().Select(k => new KeyValuePair<Guid, string>(k.Key, k.Value)).ToList(),
                        null))
                    .ToArray();

                var orgUnitsWithNames = await _dataSetQueryFacade.RefreshOrgStructNamesForValuesAsync(orgUnitByPath.ToList(), cancellationToken);

                // A returned property matches a path only when its keys equal the path's keys in
                // the same order; keys A,B match A,B but not B,A.
                var orgUnitDtoByPath = orgUnitPaths
                    .Select(path => new
                    {
                        Path = path,
                        OrgStructureProperty = orgUnitsWithNames.FirstOrDefault(o => o.SelectedEntity!
                            .Select(v => v.Key)
                            .SequenceEqual(path.SplitIntoOrgStructureKeys().Select(k => k.Key)))
                    })
                    .Where(p => p.OrgStructureProperty != null)
                    .ToDictionary(
                        p => p.Path,
                        p => p.OrgStructureProperty!);

                var result = levelHeaders;
                var resultRows = new List<AllocationSearchRowDto>();
                // Rows whose path found no named property are left out rather than returned
                // without names.
                resultRows.AddRange(
                    accessibleRows
                        .Where(row => orgUnitDtoByPath.ContainsKey(row.OrgUnitPath))
                        .Select(row => new AllocationSearchRowDto(row.Id, row.Map, orgUnitDtoByPath[row.OrgUnitPath])));

                return new AllocationSearchResultDto(
                    result,
                    resultRows);
            }
        }
    }
}
