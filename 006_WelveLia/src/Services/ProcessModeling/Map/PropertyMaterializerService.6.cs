using WelveLia.Extensions;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Application.DTOs.ProcessModeling.Snapshots;
using WelveLia.Common.Extensions;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Models;
using WelveLia.Projections.Models.Properties;
using WelveLia.Services.Interfaces.Core.Identity;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.ProcessModeling.Map.Export;
using WelveLia.Shared.DTOs.ProcessModeling.Properties;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;
using WelveLia.Shared.Enums;
using WelveLia.ViewModels.Map;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace WelveLia.Services.ProcessModeling.Map;

public partial class PropertyMaterializerService : IPropertyMaterializerService
{
    /// <summary>
    /// Reads from the cached projection unless the hot layer has pending events or the cache
    /// misses, then falls back to the aggregate. It returns null only when the aggregate has
    /// nothing either.
    /// </summary>
    private async Task<List<T>?> GetElementPropertiesCoreAsync<T>(
        Guid mapId,
        Guid elementId,
        Guid branchId,
        PropertyElementType elementType,
        List<int>? propertyTemplateIds,
        int? publishedVersionNumber,
        CancellationToken ct,
        bool? knownHotLayerState = null,
        bool skipActualization = false)
        where T : PropertyStateBase
    {
        var treeType = await dbContext.GetTreeTypeByBranchAsync(mapId, branchId, ct);

        // Если hotLayerState уже известен вызывающему коду — не зовём БД второй раз.
        // Всё ещё требуется branchTreeTypes для определения tree type — это лёгкий индексный запрос.
        var hasHotLayerPendingEvents = knownHotLayerState ??
            await CheckHotLayerEventsAsync(mapId, branchId, treeType, ct);

        // Pending hot-layer events mean the cached projection may lag behind the aggregate, so it
        // is bypassed entirely.
        if (!hasHotLayerPendingEvents)
        {
            var properties = await TryLoadFromProjectionAsync<T>(mapId, elementId, branchId, treeType, publishedVersionNumber, ct);

            // A null here covers a cache miss, an empty cached list and a missing branch or
            // version key. All of them fall through to the aggregate.
            if (properties != null)
            {
                // Filter by requested propertyTemplateIds if specified
                if (propertyTemplateIds != null && typeof(T) == typeof(NodePropertyState))
                {
                    // Filtering applies only when T is NodePropertyState. A non-null but empty id
                    // list removes every property, and connector lists are never filtered.
                    properties = [.. properties.Where(p =>
                    {
                        var nodeProperty = p as NodePropertyState;
                        return nodeProperty != null && propertyTemplateIds.Contains(nodeProperty.PropertyTemplateId);
                    })];
                }

                // Actualize dynamic properties for Analytic tree type
                if (!skipActualization && treeType == TreeType.Analytic && properties.Count > 0 && typeof(T) == typeof(NodePropertyState))
                {
                    var nodeProperties = properties.Cast<NodePropertyState>().ToList();
                    await ActualizeDynamicPropertyData(nodeProperties, mapId, branchId, ct);
                    // Persists whatever the actualizer changed before the cached list is returned.
                    await dbContext.SaveChangesAsync(ct);
                }

                return properties;
            }

        }
        else
        {
            logger.LogDebug(
                "Hot Layer has pending events for Map {MapId}, Branch {BranchId}. Skipping projection, loading from aggregate.",
                mapId, branchId);
        }

        // 3. Загружаем из Event Store (агрегат)
        var freshProperties = await RestorePropertiesFromEventStoreAsync<T>(elementId, mapId, branchId, elementType, ct);

        if (freshProperties == null)
        {
            return null;
        }


        // Filter by requested propertyTemplateIds if specified
        if (propertyTemplateIds != null && typeof(T) == typeof(NodePropertyState))
        {
            freshProperties = [.. freshProperties.Where(p =>
            {
                var nodeProperty = p as NodePropertyState;
                return nodeProperty != null && propertyTemplateIds.Contains(nodeProperty.PropertyTemplateId);
            })];
        }

        // Actualize dynamic properties for Analytic tree type
        if (!skipActualization && treeType == TreeType.Analytic && elementType == PropertyElementType.Node)
        {
            var nodeProperties = freshProperties.OfType<NodePropertyState>().ToList();
            await ActualizeDynamicPropertyData(nodeProperties, mapId, branchId, ct);
        }

        return freshProperties;
    }

    /// <summary>
    /// Analytic trees are cached per branch, and every other tree type per published version. An
    /// entry whose Properties list is empty counts as a miss.
    /// </summary>
    private async Task<List<T>?> TryLoadFromProjectionAsync<T>(
        Guid mapId,
        Guid elementId,
        Guid branchId,
        TreeType treeType,
        int? publishedVersionNumber,
        CancellationToken ct)
        where T : PropertyStateBase
    {

        switch (treeType)
        {
            case TreeType.Analytic:
                {
                    // Analytic lookups need a branch. Returning null here sends the caller to the
                    // aggregate instead of failing.
                    if (branchId == Guid.Empty)
                    {
                        logger.LogError("BranchId is required for Analytic tree type");
                        return null;
                    }


                    var cachedAnalytic = await dbContext.AnalyticEffectivePropertyValues
                        .AsNoTracking()
                        .FirstOrDefaultAsync(p =>
                            p.MapId == mapId &&
                            p.BranchId == branchId &&
                            p.ElementId == elementId,
                        ct);

                    if (cachedAnalytic != null && cachedAnalytic.Properties != null && cachedAnalytic.Properties.Count > 0)
                    {
                        // Entries of another PropertyStateBase subtype are silently dropped.
                        return [.. cachedAnalytic.Properties.OfType<T>()];
                    }

                    // Log missing cached data
                    logger.LogInformation(
                        "AnalyticEffectivePropertyValue not found for Map {MapId}, Branch {BranchId}, Element {ElementId}. Will restore from Event Store.",
                        mapId, branchId, elementId);
                    break;
                }
            // All non-Analytic tree types are read by published version.
            default:
                {
                    if (publishedVersionNumber == null)
                    {
                        logger.LogError("PublishedVersionNumber is required for Product tree type");
                        return null;
                    }

                    var cachedProduct = await dbContext.ProductPropertyValues
                        .AsNoTracking()
                        .FirstOrDefaultAsync(p =>
                            p.MapId == mapId &&
                            p.PublishedVersionNumber == publishedVersionNumber.Value &&
                            p.ElementId == elementId,
                            ct);

                    if (cachedProduct != null && cachedProduct.Properties != null && cachedProduct.Properties.Count > 0)
                    {
                        return [.. cachedProduct.Properties.OfType<T>()];
                    }

                    // Log missing cached data
                    logger.LogInformation(
                        "ProductPropertyValue not found for Map {MapId}, Version {PublishedVersionNumber}, Element {ElementId}. Will restore from Event Store.",
                        mapId, publishedVersionNumber.Value, elementId);
                    break;
                }
        }

        return null;
    }

    private Task ActualizeDynamicPropertyData(
        List<NodePropertyState> properties,
        Guid mapId,
        Guid branchId,
        CancellationToken ct)
    {
        return dynamicPropertyActualizer.ActualizeAsync(properties, mapId, branchId, ct);
    }

    public Task ActualizeDynamicPropertiesBatchAsync(
        List<NodePropertyState> properties,
        HashSet<Guid> mapIds,
        CancellationToken ct = default)
    {
        return dynamicPropertyActualizer.ActualizeBatchAsync(properties, mapIds, ct);
    }

    /// <summary>
    /// Compact typed DTO shared by both Canvas Preview and Classic Export paths.
    /// </summary>
    private sealed record NodeDisplayValues(
        Guid ElementId,
        int PropertyTemplateId,
        List<string> Values,
        bool IsInherited,
        List<FileEntityViewModel> FileEntities);

    /// <summary>
    /// Builds snapshot rows for one published version, grouped by node id. Each matching value row
    /// adds one row, and each non-empty effective property adds one more, each with a fresh Guid
    /// and the current UTC time.
    /// </summary>
    public async Task<Dictionary<Guid, IReadOnlyList<ProcessModelProperty>>> GetSnapshotPropertiesAsync(
        MapAggregate aggregate,
        int? publishedVersionNumber,
        UserDto user,
        IReadOnlySet<Guid> excludedNodeIds,
        CancellationToken ct)
    {
        // Despite the non-nullable return type, a missing version yields null, and callers must
        // check for it.
        if (publishedVersionNumber == null)
        {
            logger.LogError("PublishedVersionNumber is required for snapshot properties projection");
            return null!;
        }

        var nodeIds = aggregate.BranchStates
            .SelectMany(bs => bs.NodeStates)
            .Where(n => !excludedNodeIds.Contains(n.NodeId))
            .Select(n => n.NodeId)
            .ToHashSet();

        // The result is a List, so Contains below is a linear scan per node.
        var nonExcludedNodeIds = nodeIds.Where(id => !excludedNodeIds.Contains(id)).ToList();

        var nodesClassification = aggregate.Nodes
            .Where(n => nonExcludedNodeIds.Contains(n.Id))
            .Select(n => new { n.Id, n.Classification, n.Type })
            .ToList();

        var allNodeStates = aggregate.BranchStates
            .SelectMany(bs => bs.NodeStates)
            .Where(n => !excludedNodeIds.Contains(n.NodeId))
            .ToList();

        var nodeConfigurationIds = allNodeStates
            .Where(ns => ns.ConfigurationId != null)
            .Select(ns => ns.ConfigurationId!.Value)
            .Distinct()
            .ToList();

        // Connector configuration ids come from every branch and are not narrowed by
        // excludedNodeIds.
        var connectorConfigurationIds = aggregate.BranchStates
            .SelectMany(bs => bs.ConnectorStates)
            .Select(cs => cs.ConfigurationId)
            .Distinct()
            .ToList();

        // get propertyTemplates and propertyStates
        var propertyTemplatesInfos = await GetElementsPropertiesInfosAsync(nodeConfigurationIds, connectorConfigurationIds, ct);

        // Validate templates from JSON config (defense against unknown/extra keys).
        var validPropertyTemplates = user.Configuration.Values.Classifications
                .Where(c => nodesClassification.Any(n => n.Classification.Equals(c.ClassificationType, StringComparison.OrdinalIgnoreCase)))
                .SelectMany(nt => nt.PropertyTemplates.Select(pt => pt.Id))
                .ToHashSet();

        var filteredPropertyTemplates = propertyTemplatesInfos.NodeTemplates
            .Where(n => validPropertyTemplates.Contains(n.PropertyTemplateId))
            .ToList();

        // get dataset Ids; take all dataset templates independent of whether their property
        // template was filtered out — the materializer only needs the DataSetField collection.
        var datasetIds = propertyTemplatesInfos.NodeTemplates
            .Select(n => n.PropertyTemplate.DataSetPropertyTemplate)
            .Where(d => d is not null)
            .Select(d => d!.DataSetId)
            .Distinct()
            .ToList();

        // This is the list inside propertyTemplatesInfos, so AddRange changes that object as well.
        var nodeProperties = propertyTemplatesInfos.NodePropertyStates;
        // Templates with no stored state get an empty placeholder (Guid.Empty ids, no values). Its
        // classification comes from the first node whose Type matches the template Type, ignoring
        // case. If no node matches, Find returns null and the dereference throws.
        nodeProperties.AddRange(filteredPropertyTemplates
                .Where(n => !nodeProperties.Select(p => p.PropertyTemplateId).Contains(n.PropertyTemplateId))
                .Select(n => new NodePropertyState(
                    Guid.Empty,
                    n.PropertyTemplateId,
                    ElementPropertyType.NodeProperty,
                    BranchId: Guid.Empty,
                    nodesClassification.Find(x => x.Type.Equals(n.Type, StringComparison.OrdinalIgnoreCase))!.Classification,
                    IsInherited: false,
                    Values: [],
                    fileEntities: [])));

        // get property values (without connector related)
        var propertyValuesRows = (await GetPropertyValuesCurrentAsync(nodeIds, connectorConfigurationIds, propertyTemplatesInfos.NodeTemplates.Select(n => n.PropertyTemplateId).ToList(), publishedVersionNumber!.Value, ct))
            .Cast<NodePropertyValue>()
            .Where(v => v.Values != null && v.Values.Count > 1) // strictly great than 1 for the case when there is default node property value
            .Select(v => v.ToPropertyState())
            .ToList();

        // Materialize DataSet fields for fields based properties
        var datasetFields = (await dbContext.Set<DataSetField>()
            .Where(f => datasetIds.Contains(f.DataSetId))
            .ToListAsync(ct))
            .Select(f => f.ToSnapshot())
            .ToLookup(f => f.DataSetId);

        var propertyWithInheritance = PropertyWithInheritanceDto.ToListFromPropertyStates(nodeProperties, filteredPropertyTemplates);

        // Filter out empty PropertyWithInheritanceDto values
        // Keep properties with actual values (not null/empty) OR FileEntities
        var effectiveProperties = propertyWithInheritance
            .Where(dto => !IsSnapshotPropertyDtoEmpty(dto))
            .Select(dto => new NodePropertyStateViewModel(dto, false))
            .ToList();

        logger.LogInformation("Filtered properties: {FilteredCount} out of {TotalCount} properties have actual values",
            effectiveProperties.Count, propertyWithInheritance.Count);

        // change effective properties values with current property values
        var effectivePropertyValues = effectiveProperties.ToLookup(p => p.PropertyTemplateId);
        var propertiesForProjection = new List<ProcessModelProperty>();

        foreach (var row in propertyValuesRows)
        {
            // Rows whose template has no non-empty effective property are dropped, so they produce
            // no projection row.
            if (!effectivePropertyValues.Contains(row.PropertyTemplateId))
            {
                continue;
            }

            var value = row.Values!.FirstOrDefault() ?? string.Empty;
            var isInherited = row.IsInherited;

            var isFieldProperty = row.PropertyTemplate.DataSetPropertyTemplate?.DataSetFieldId != null;
            var datasetId = row.PropertyTemplate.DataSetPropertyTemplate?.DataSetId;
            var fieldId = row.PropertyTemplate.DataSetPropertyTemplate?.DataSetFieldId;

            var effectivedPropertyValues = effectivePropertyValues[row.PropertyTemplateId];

            // The node-specific effective property wins, and the branch-level one is the fallback.
            // The `!` on the next line assumes one of them exists for every row that passed the
            // Contains check.
            var effectiveProperty = effectivedPropertyValues.FirstOrDefault(e => e.NodeId == row.NodeId)
                ?? effectivedPropertyValues.FirstOrDefault(e => e.BranchId == row.BranchId);

            effectiveProperty!.Value = row.Value;
            effectiveProperty.IsInherited = isInherited;

            propertiesForProjection.Add(new ProcessModelProperty(
                Guid.NewGuid(),
                aggregate.Id,
                publishedVersionNumber!.Value,
                row.NodeId!.Value,
                row.PropertyTemplate.Name,
                row.PropertyTemplate.Type,
                row.PropertyTemplate.Id,
                value,
                isInherited,
                DateTimeOffset.UtcNow,
                user.Id,
                isFieldProperty,
                datasetId,
                fieldId));
        }

        // process property fields of the same dataset and target node into the single property value
        // the grouping is needed to avoid multiple records of the same dataset in the snapshot table
        foreach (var group in propertiesForProjection.Where(p => p.IsFieldProperty).GroupBy(p => new { p.PropertyTemplateId, p.DataSetId })) {
            // This is keyed by NodeId, so a group holding two field properties for the same node
            // throws ArgumentException from ToDictionary.
            var fieldProperties = group.Select(g => new {
                g.NodeId,
                Property = g })
                .ToDictionary(g => g.NodeId, g => g.Property);

            // it is possible that there are only properties of certain fields of dataset 
            // therefore we need to add missing fields to the dataset singleton
            if (!nodeIds.All(n => fieldProperties.ContainsKey(n))) {
                var datasetProperty = effectivePropertyValues[group.Key.PropertyTemplateId].FirstOrDefault();
                // The pattern requires exactly one file entity. With none or several, `continue`
                // skips the whole group, so its field properties also get no DatasetName or
                // AssignedValues.
                if (datasetProperty!.FileEntities is not [{ } datasetEntity]) {
                    logger.LogWarning("Dataset {DataSetId} property has no or multiple FileEntities; skipping", group.Key.DataSetId);
                    continue;
                }
                var dataSetValue = JsonSerializer.Deserialize<DataSetValue>(datasetEntity.Content)!;
                var isDatasetNodeMissing = false;

                foreach (var missingNodeId in nodeIds.Where(n => !fieldProperties.ContainsKey(n))) {
                    // A missing node is matched against either NodeId or BranchId, so a
                    // branch-level property can stand in for the node.
                    var missingProperty = effectivePropertyValues[group.Key.PropertyTemplateId].FirstOrDefault(p => p.NodeId == missingNodeId || p.BranchId == missingNodeId);
                    if (missingProperty == null) {
                        logger.LogWarning("Dataset {DataSetId} property not found for node {NodeId}", group.Key.DataSetId, missingNodeId);
                        continue;
                    }
                    // When the missing node's value parses as a Guid, it is taken as a file entity
                    // id, and that entity is dropped from the node's own FileEntities.
                    if(Guid.TryParse(missingProperty.Value, out var fileEntityId)) {
                        missingProperty.FileEntities = [.. missingProperty.FileEntities.Where(e => e.Id != fileEntityId)];
                    }
                    dataSetValue.DataSetId = group.Key.DataSetId;
                    dataSetValue.RecordIds.Add(missingNodeId.ToString());

                    // At most one dataset file entity is created per group. Its Content is
                    // serialized when the first missing node is seen. It is staged with
                    // dbContext.Add, and this method itself never calls SaveChangesAsync.
                    if (!isDatasetNodeMissing) {
                        isDatasetNodeMissing = true;
                        var dataSetFileEntity = (new FileEntityViewModel()
                        {
                            TypeId = FileEntityType.Dataset,
                            TypePropertyTemplateId = group.Key.PropertyTemplateId,
                            TypeToken = nameof(DataSetValue),
                            Content = JsonSerializer.Serialize(dataSetValue),
                            PropertyTemplateId = group.Key.PropertyTemplateId,
                        }).ToFileEntity(user.Id);
                        dbContext.Add(dataSetFileEntity);
                    }
                }

            }

            // add assigned values from dataset to node properties (those, that ingle field propoerties that come from the classic way)
            foreach (var (fieldId, property) in fieldProperties) {
                var fieldName = datasetFields[group.Key.DataSetId].First(f => f.Id == fieldId).Name;
                property.DatasetName = fieldName;
                property.AssignedValues = fieldProperties.Where(kvp => kvp.Key == fieldId).Select(kvp => kvp.Value.Values[0])
                    .Concat(fieldProperties
                        .Where(kvp => kvp.Key != fieldId && kvp.Value.FieldValues != null)
                        .Where(kvp => kvp.Value.FieldValues!.TryGetValue(fieldName, out var value) && value is not null)
                        .Select(kvp => kvp.Value.FieldValues![fieldName]![0])
                        )
                    .ToList();
            }
        }

        foreach (var p in effectiveProperties)
        {
            // A single Value keeps its inheritance flag. Otherwise the first entry of Values is
            // used, and the row is always marked not inherited.
            var values = p.Value != null ? (Values: [p.Value], IsInherited: p.IsInherited) : (p.Values, IsInherited: false);
            var newProperty = new ProcessModelProperty(
                Guid.NewGuid(),
                aggregate.Id,
                publishedVersionNumber!.Value,
                p.ElementId,
                p.Name,
                p.Type,
                p.PropertyTemplateId,
                values.Values[0] ?? "",
                values.IsInherited,
                DateTimeOffset.UtcNow,
                user.Id);

            propertiesForProjection.Add(newProperty);
        }

        // Only nodes that produced at least one row appear as keys. Excluded or empty nodes are
        // absent rather than mapped to empty lists.
        return propertiesForProjection
            .GroupBy(p => p.NodeId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<ProcessModelProperty>)g.ToList());
    }

    /// <summary>
    /// Checks if a PropertyWithInheritanceDto has trivial values (not FileEntities as those are check later/once)
    /// Returns true if the DTO has no actual values and no FileEntities
    /// </summary>
    /// <param name="dto">The DTO to check</param>
    /// <returns>True if the DTO is empty (no values and no FileEntities), false otherwise</returns>
    private static bool IsSnapshotPropertyDtoEmpty(PropertyWithInheritanceDto dto)
    {
        // Check if we have single value with actual content
        if (dto.Value != null)
        {
            return false; // We'll include this as FileEntities will be required at the end
        }

        // Check if we have multiple values (excluding default "0")
        if (dto.AllValues?.Count > 1 || dto.AllValues?.Count == 1 && dto.AllValues[0].Value != "0")
        {
            return false; // We'll include this as FileEntities will be required at the end
        }

        // If we reach here, the DTO has no actual values
        // Check if it's a boolean property with "false" value (which should be kept)
        if (dto.IsBooleanType)
        {
            // For a boolean, false is a real value: an explicit or inherited "false" keeps the
            // DTO.
            var booleanValue = dto.IsInherited ? dto.InheritedValue?.Value : dto.GetTypedValue<string>();
            if (bool.TryParse(booleanValue, out var boolValue) && !boolValue)
            {
                return false; // Keep boolean properties with "false" value
            }
        }

        // Matches exactly one entry whose own Values list is exactly ["false"].
        if (dto.Values is [{ Values: ["false"] }])
        {
            return false; // select boolean properties
        }

        // The DTO is empty (no values and no FileEntities)
        return true;
    }
}
