using System.Text.Json;
using Mapster;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.DTOs.OrgStruct;
using WelveLia.Application.Interfaces.TableManagement;
using WelveLia.Application.Specifications.DataSet;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Infrastructure.Repositories.Specifications.DatasetRelationship;
using WelveLia.Projections.Models;
using WelveLia.Projections.Models.Properties;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;

namespace WelveLia.Services.TableManagement;

/// <summary>
/// Service for managing dataset tables - provides CRUD operations for dataset fields and records
/// </summary>
public partial class TableManagementService : ITableManagementService
{
    /// <summary>
    /// Groups catalog-derived properties by MapId and returns each map with its DataSetIds.
    /// </summary>
    private List<(Guid MapId, HashSet<Guid> DataSetIds)> GroupCatalogPropertiesByMapAndExtractDatasetIds(
        List<WelveLia.Application.DTOs.DataSets.CatalogPropertyRequestDto2> catalogProperties)
    {
        // Distinct keeps the first-seen order of MapIds, and an empty input gives an empty result.
        var mapIds = catalogProperties.Select(cp => cp.MapId).Distinct().ToList();
        var result = new List<(Guid MapId, HashSet<Guid> DataSetIds)>();

        //query database for the specific properties
        var propertyIds = catalogProperties.Select(dss => dss.CatalogPropertyId).Distinct().ToList();
        // The templates for every requested catalog property are loaded once, so each map below
        // filters this shared list in memory.
        var properties = this._propertyTemplateRepo.ListAsync(new PropertyTemplatesByIdsSpec(propertyIds)).Result; 
        // Each distinct MapId gets exactly one entry, even when none of its requests resolve, in
        // which case its set is empty. The lookup built below keeps every template that shares a
        // ReferencePropertyId.
        foreach (var mapId in mapIds)
        {
            // Get all CatalogPropertyRequestDto2 items for this MapId
            var dto2Items = catalogProperties.Where(x => x.MapId == mapId).ToList();           

            // Create lookup dictionary: catalogPropertyId -> propertyTemplateIds
            var catalogPropertyIdToPropertyIdMap = properties .Where(p => p.ReferencePropertyId.HasValue)
                .GroupBy(p => p.ReferencePropertyId!.Value)
                .ToDictionary(g => g.Key, g => g.Select(p => p.PropertyId).ToHashSet());

            // Extract DataSetIds for catalog-derived branches (using property templates)
            // Use HashSet to automatically eliminate duplicates during extraction
            var dataSetIdsForCatalogProperties = new HashSet<Guid>();

            foreach (var dto2 in dto2Items)
            {
                // A catalog property that no loaded template references adds nothing for this map.
                if (!catalogPropertyIdToPropertyIdMap.TryGetValue(dto2.CatalogPropertyId, out var propertyTemplateId))
                    continue;

                // Find properties matching this property template
                var matchingProperties = properties
                    .Where(p => propertyTemplateId.Contains(p.PropertyId) &&
                                p.ReferencePropertyId.HasValue)
                    .ToList();

                if (!matchingProperties.Any())
                    continue;

                foreach (var property in matchingProperties)
                {
                    // Only DataSetProperty templates count, and only when their CatalogId matches
                    // the request's, so a template that references the right property from another
                    // catalog is ignored.
                    if (property is DataSetProperty dataSetProperty && dataSetProperty.CatalogId == dto2.CatalogId)
                    {
                        // For example, if two requests resolve to the same dataset, the set keeps
                        // that id once.
                        dataSetIdsForCatalogProperties.Add(dataSetProperty.DataSetId);
                    }
                }
            }

            // Combine catalog DataSetIds for this branch
            result.Add((mapId, dataSetIdsForCatalogProperties));
        }

        return result;
    }
}
