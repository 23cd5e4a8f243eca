/*
 * Loads the property states of one map element, preferring a precomputed projection row and
 * falling back to rebuilding them from the event store. GetElementPropertiesCoreAsync resolves the
 * branch's tree type and hot-layer state, asks TryLoadFromProjectionAsync for a cached row, and if
 * that gives nothing restores from the aggregate. Either way it then filters by template ids and,
 * for Analytic trees, refreshes dynamic node values through the shared dynamicPropertyActualizer.
 * GetSnapshotPropertiesAsync is a separate export-side path that joins export values with template
 * names and types from the database.
 */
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
    /// Returns null only when the event-store restore returns null, because a null from the
    /// projection lookup just falls through to the restore. A caller that already knows the
    /// hot-layer state can pass knownHotLayerState to skip that query, and skipActualization turns
    /// off the Analytic dynamic-value refresh on both paths.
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

        // Pending hot-layer events mean the projection row may not yet hold them, so in that case
        // the projection is skipped and the aggregate is always used.
        if (!hasHotLayerPendingEvents)
        {
            var properties = await TryLoadFromProjectionAsync<T>(mapId, elementId, branchId, treeType, publishedVersionNumber, ct);

            if (properties != null)
            {
                // Filter by requested propertyTemplateIds if specified
                if (propertyTemplateIds != null && typeof(T) == typeof(NodePropertyState))
                {
                    // Filtering runs only when T is NodePropertyState; for other types
                    // propertyTemplateIds is ignored. Example: ids [3, 7] against template ids 3,
                    // 5 and 7 keeps the states for 3 and 7, and an empty id list removes every
                    // state.
                    properties = [.. properties.Where(p =>
                    {
                        var nodeProperty = p as NodePropertyState;
                        return nodeProperty != null && propertyTemplateIds.Contains(nodeProperty.PropertyTemplateId);
                    })];
                }

                // Actualize dynamic properties for Analytic tree type
                if (!skipActualization && treeType == TreeType.Analytic && properties.Count > 0 && typeof(T) == typeof(NodePropertyState))
                {
                    // Only this projection path calls SaveChangesAsync after actualization; the
                    // event-store path further down actualizes without saving.
                    var nodeProperties = properties.Cast<NodePropertyState>().ToList();
                    await ActualizeDynamicPropertyData(nodeProperties, mapId, branchId, ct);
                    await dbContext.SaveChangesAsync(ct);
                }

                // A non-null list is returned even if filtering left it empty, so an empty result
                // here does not trigger the event-store fallback.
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

        // Nothing is filtered or actualized when the restore yields nothing.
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
            // Unlike the projection path, this branch is chosen by elementType rather than by T,
            // so OfType keeps only node states; when T holds no node states the actualizer
            // receives an empty list.
            var nodeProperties = freshProperties.OfType<NodePropertyState>().ToList();
            await ActualizeDynamicPropertyData(nodeProperties, mapId, branchId, ct);
        }

        return freshProperties;
    }

    /// <summary>
    /// Returns null as a miss signal in three cases: a required key is missing, no row exists, or
    /// the row's Properties is null or empty. The caller treats each one as "restore from the event
    /// store".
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
                    // Analytic rows are keyed by branch, so an empty branch id cannot match a row
                    // and is reported as a miss.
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
                        // OfType drops states of any other type, so a row holding only other state
                        // types yields an empty list rather than null, and no fallback follows.
                        return [.. cachedAnalytic.Properties.OfType<T>()];
                    }

                    // Log missing cached data
                    logger.LogInformation(
                        "AnalyticEffectivePropertyValue not found for Map {MapId}, Branch {BranchId}, Element {ElementId}. Will restore from Event Store.",
                        mapId, branchId, elementId);
                    break;
                }
            // Every tree type other than Analytic is looked up by published version instead of
            // branch.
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

        // Reached after either case breaks on a missing or empty row.
        return null;
    }

    /// <summary>
    /// Single-map wrapper over the actualizer, used by both load paths above.
    /// </summary>
    private Task ActualizeDynamicPropertyData(
        List<NodePropertyState> properties,
        Guid mapId,
        Guid branchId,
        CancellationToken ct)
    {
        return dynamicPropertyActualizer.ActualizeAsync(properties, mapId, branchId, ct);
    }

    /// <summary>
    /// Batch counterpart that actualizes properties spanning several maps in one call, delegating
    /// entirely to the actualizer.
    /// </summary>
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
    /// Property values of the aggregate's branch per element (nodes outside excludedNodeIds, and
    /// connectors), read as the export reads them: the branch's published snapshot when it has one,
    /// otherwise its working values. Elements without values are absent.
    /// </summary>
    public async Task<Dictionary<Guid, IReadOnlyList<ProcessModelProperty>>> GetSnapshotPropertiesAsync(
        MapAggregate aggregate,
        int? publishedVersionNumber,
        UserDto user,
        IReadOnlySet<Guid> excludedNodeIds,
        CancellationToken ct)
    {
        // excludedNodeIds is applied twice: nodes are removed before the export values are
        // requested, and any returned value whose ElementId is excluded is dropped afterwards.
        // Connectors are passed unfiltered, so only the second filter can affect them.
        var values = (await GetExportPropertyValuesAsync(aggregate.Id, aggregate.CurrentBranchId,
                aggregate.Nodes.Where(n => !excludedNodeIds.Contains(n.NodeId)).Select(MapNodeDto.FromDomain).ToList(),
                aggregate.Connectors.Select(MapConnectorDto.FromDomain).ToList(), ct))
            .Where(v => !excludedNodeIds.Contains(v.ElementId)).ToList();
        // Templates are fetched in a single query over the distinct ids, giving a lookup by id to
        // name and type.
        var templateIds = values.Select(v => v.PropertyTemplateId).Distinct().ToList();
        var templates = await dbContext.PropertyTemplates.AsNoTracking()
            .Where(t => templateIds.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, t => new { t.Name, t.TypeId }, ct);

        // Values whose template id is not in the database are dropped, and the rest are grouped by
        // element. Example: values (A, 3), (A, 9), (B, 9) where only template 3 exists give a
        // dictionary with just A mapped to one property, and B is absent.
        return values.Where(v => templates.ContainsKey(v.PropertyTemplateId))
            .GroupBy(v => v.ElementId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<ProcessModelProperty>)g
                .Select(v => new ProcessModelProperty(v.PropertyTemplateId,
                    templates[v.PropertyTemplateId].Name, templates[v.PropertyTemplateId].TypeId, v.Values))
                .ToList());
    }
}
