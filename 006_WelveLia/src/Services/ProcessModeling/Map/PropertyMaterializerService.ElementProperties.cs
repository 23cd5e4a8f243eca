/*
 * Reads the properties of a map's nodes or connectors and supplies helpers for building a single
 * node's property view. GetMapElementsProperties picks the data source on each call. If a
 * hot-layer store exists and reports events for the map and branch, it loads the map aggregate
 * through mapRepository. Otherwise it queries the analytic projection table in dbContext. The
 * remaining helpers snapshot data-set templates, check editor access, detect frozen drafts, decide
 * whether a property DTO is empty and merge object-source values into per-node property lists, all
 * through the class's service fields.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Extensions;
using WelveLia.Projections.Models.Properties;
using WelveLia.ViewModels.Map;
using WelveLia.Shared.Enums;
using WelveLia.Services.ProcessModeling.Map.Export;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Projections.Models;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Shared.DTOs.ProcessModeling.Properties;
using WelveLia.Services.Interfaces;
using WelveLia.Domain.ProcessModeling.ValueObjects;

namespace WelveLia.Services.ProcessModeling.Map;

public partial class PropertyMaterializerService : IPropertyMaterializerService
{
    /// <summary>
    /// Copies a data-set template and its data set into snapshot objects. template.DataSet and its
    /// Fields must already be loaded, while AdditionalField may be null and then yields a null
    /// snapshot field.
    /// </summary>
    private static DataSetPropertyTemplateSnapshot CreateDataSetPropertyTemplateSnapshot(
        DataSetPropertyTemplate template)
    {
        var dataSet = template.DataSet;
        var additionalField = template.AdditionalField;

        // Keeps every field that is main, a primary key or the template's additional field; a
        // field matching several conditions still appears once. The additional field can therefore
        // appear both in DataSet.Fields and in AdditionalField.
        var mainField = dataSet.Fields
            .Where(f => f.IsMain || f.IsPrimaryKey || f.Id == template.AdditionalFieldId)
            .Select(f => new DataSetFieldSnapshot
            {
                Id = f.Id,
                Name = f.Name,
                Alias = f.Alias,
                DataType = f.DataType,
                IsPrimaryKey = f.IsPrimaryKey,
                IsMain = f.IsMain,
                DisplayOrder = f.DisplayOrder
            })
            .ToList();

        return new DataSetPropertyTemplateSnapshot
        {
            Id = template.Id,
            DataSetId = template.DataSetId,
            AdditionalFieldId = template.AdditionalFieldId,
            UnlimitedOutputValues = template.UnlimitedOutputValues,
            IsCascade = template.IsCascade,
            ShowMainColumnTitle = template.ShowMainColumnTitle,
            ShowAdditionalColumnTitle = template.ShowAdditionalColumnTitle,
            DataSet = new DataSetSnapshot
            {
                Id = dataSet.Id,
                Name = dataSet.Name,
                PropertyTypeId = dataSet.PropertyTypeId,
                Fields = mainField
            },
            AdditionalField = additionalField == null ? null : new DataSetFieldSnapshot
            {
                Id = additionalField.Id,
                Name = additionalField.Name,
                Alias = additionalField.Alias,
                DataType = additionalField.DataType,
                IsPrimaryKey = additionalField.IsPrimaryKey,
                IsMain = additionalField.IsMain,
                DisplayOrder = additionalField.DisplayOrder
            }
        };
    }

    /// <summary>
    /// Returns all template snapshots stored for one map and published version, read untracked so
    /// callers cannot save changes through them.
    /// </summary>
    public async Task<List<PropertyTemplateSnapshot>> GetPropertyTemplateSnapshotsAsync(
        Guid mapId,
        int publishedVersionNumber,
        CancellationToken ct)
    {
        return await dbContext.PropertyTemplateSnapshots
            .AsNoTracking()
            .Where(s => s.MapId == mapId && s.PublishedVersionNumber == publishedVersionNumber)
            .ToListAsync(ct);
    }

    private async Task<bool> IsAllowToEditNodePropertiesAsync(
        UserDto user,
        Guid nodeId,
        CancellationToken cancellationToken)
    {
        // Editing is allowed only when the user holds the Editor role on the Map resource type,
        // with the node id passed as the single resource id checked.
        return await accessEvaluationService
            .CanHaveAccessAsync<Guid>(
                user,
                AccessRuleResourceType.Map,
                AccessRole.Editor,
                [nodeId],
                cancellationToken);
    }

    private async Task<string> GetCurrencyAsync()
    {
        var settings = await settingsService.GetAllocationSettings();
        // No default is applied here: the result is whatever the allocation settings hold under
        // the "Currency" key.
        return settings.Setting["Currency"].Value;
    }

    public async Task<ElementProperties[]> GetMapElementsProperties<TElement>(
        MapDescriptor map,
        CancellationToken token) where TElement : PropertyStateBase
    {
        // A null hotLayerStore forces the projection path. Unlike CheckHotLayerEventsAsync, this
        // check ignores the tree type and does not catch store failures.
        var useAggregate = hotLayerStore != null &&
                           await hotLayerStore.HasEventsAsync(map.MapId, map.BranchId, token);

        return useAggregate
            ? await GetMapPropertiesFromAggregate<TElement>(map, token)
            : await GetMapPropertiesFromProjection<TElement>(map, token);
    }

    private Task<ElementProperties[]> GetMapPropertiesFromProjection<TElement>(MapDescriptor map,
        CancellationToken token)
    {
        // Only node and connector states are supported; any other TElement throws before the query
        // runs.
        var elementType = typeof(TElement) == typeof(NodePropertyState)
            ? PropertyElementType.Node
            : typeof(TElement) == typeof(ConnectorPropertyState)
                ? PropertyElementType.Connector
                : throw new NotSupportedException(typeof(TElement).Name);

        // The projection may hold several rows per element, and only the row with the newest
        // LastUpdatedAt is kept. For example, rows at 10:00 and 10:05 for one node yield the 10:05
        // Properties alone, without merging the two rows.
        return dbContext.AnalyticEffectivePropertyValues.AsNoTracking()
            .Where(prop => prop.MapId == map.MapId)
            .Where(prop => prop.BranchId == map.BranchId)
            .Where(prop => prop.ElementType == elementType)
            .GroupBy(prop => prop.ElementId)
            .Select(group => group.OrderByDescending(p => p.LastUpdatedAt).First())
            .Select(prop => new ElementProperties
            {
                ElementType = elementType,
                ElementId = prop.ElementId,
                Properties = prop.Properties
            }).ToArrayAsync(token);
    }

    private async Task<ElementProperties[]> GetMapPropertiesFromAggregate<TElement>(MapDescriptor map,
        CancellationToken token)
    {
        // A null Version is replaced by long.MaxValue, so the repository is asked for the
        // aggregate at its latest state.
        var mapAggregate = await mapRepository.LoadAsync(
            map.MapId,
            map.BranchId,
            map.Version ?? long.MaxValue,
            token
        );

        // A missing aggregate gives an empty array, and this is checked before the element type,
        // so an unsupported TElement then returns empty instead of throwing. All nodes are
        // returned, even those without properties. Connectors are returned only when Properties is
        // non-null and non-empty, because null?.Count > 0 evaluates to false.
        IEnumerable<ElementProperties> result =
            mapAggregate == null ? [] : typeof(TElement) == typeof(NodePropertyState)
                ? mapAggregate.Nodes.Select(node => new ElementProperties
                {
                    ElementId = node.NodeId,
                    Properties = node.Properties,
                    ElementType = PropertyElementType.Node
                })
                : typeof(TElement) == typeof(ConnectorPropertyState)
                    ? mapAggregate.Connectors
                        .Where(conn => conn.Properties?.Count > 0)
                        .Select(conn => new ElementProperties
                        {
                            ElementId = conn.ConnectorId,
                            Properties = conn.Properties,
                            ElementType = PropertyElementType.Connector
                        })
                    : throw new NotSupportedException(typeof(TElement).Name);

        return result.ToArray();
    }

    // MaterializeAsync (.8) builds the node's properties from the current model.
    public Task<NodePropertiesViewModel> GetNodePropertiesAsync(
        Guid mapId,
        Guid nodeId,
        Guid branchId,
        UserDto user,
        int? publishedVersionNumber = null,
        CancellationToken ct = default) =>
        MaterializeAsync(mapId, nodeId, branchId, user, publishedVersionNumber, ct);

    private async Task<bool> IsFrozenDraftAsync(Guid mapId, Guid branchId, CancellationToken ct)
    {
        // The open branch is the newest branch of the map that is neither deleted nor published.
        var openBranch = await dbContext.Branches.AsNoTracking()
            .Where(b => b.MapId == mapId && b.DeletedOn == null && b.PublishedVersion == null)
            .OrderByDescending(b => b.CreatedAt)
            .Select(b => (Guid?)b.Id)
            .FirstOrDefaultAsync(ct);
        // Any other branch counts as frozen. If the map has no open branch, null never equals
        // branchId, so every branch is frozen.
        return openBranch != branchId;
    }

    private static bool IsPropertyDtoEmpty(PropertyWithInheritanceDto dto)
    {
        // A DTO is empty only if Value is null or "" and the catalog, org-structure and file
        // collections are each null or empty. A whitespace Value counts as content.
        return string.IsNullOrEmpty(dto.Value) &&
               (dto.CatalogRowValues == null || dto.CatalogRowValues.Count == 0) &&
               (dto.OrgStructValues == null || dto.OrgStructValues.Count == 0) &&
               (dto.FileEntities == null || dto.FileEntities.Count == 0);
    }

    /// <summary>
    /// Used when there is nothing to show. It still carries the edit flag and currency, and
    /// Properties is an empty list rather than null.
    /// </summary>
    private static NodePropertiesViewModel CreateEmptyPropertiesViewModel(bool isAllowToEdit, string currency) =>
        new()
        {
            Properties = new List<NodePropertyStateViewModel>(),
            Number = null,
            Name = null,
            Time = null,
            IsAllowToEdit = isAllowToEdit,
            Currency = currency,
        };

    /// <summary>
    /// Validates whether Hot Layer events are available for the given Map/Branch combination.
    /// Checks the temporal branch status.
    /// </summary>
    /// <param name="mapId">Map identifier</param>
    /// <param name="branchId">Branch identifier</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>True if Hot Layer events are available</returns>
    private async Task<bool> CheckHotLayerEventsAsync(Guid mapId, Guid branchId, CancellationToken ct)
    {
        // Resolves the tree type for the branch, then applies the tree-type rule in the overload
        // below.
        var treeType = await dbContext.GetTreeTypeByBranchAsync(mapId, branchId, ct);
        return await CheckHotLayerEventsAsync(mapId, branchId, treeType, ct);
    }

    private async Task<bool> CheckHotLayerEventsAsync(Guid mapId, Guid branchId, TreeType treeType, CancellationToken ct)
    {
        // Only analytic (working) trees consult the hot layer; everything else reads the projection.
        if (treeType != TreeType.Analytic || hotLayerStore is null)
            return false;

        try
        {
            return await hotLayerStore.HasEventsAsync(mapId, branchId, ct);
        }
        catch (Exception ex)
        {
            // The failure is logged with the map and branch ids and then rethrown, so the caller
            // receives the original exception, not a false result.
            logger.LogWarning(ex,
                "Failed to check Hot Layer events for Map {MapId}, Branch {BranchId}. Falling back to projection.",
                mapId, branchId);

            throw;
        }
    }

    // The node type and label are fields of the node (projection first, then the aggregate).
    private async Task<string> GetNodeTypeAsync(
        Guid mapId,
        Guid nodeId,
        Guid branchId,
        bool skipProjection,
        CancellationToken ct) =>
        await GetNodeTypeFromProjectionOrAggregateAsync(nodeId, mapId, branchId, ct, skipProjection) ?? string.Empty;

    /// <summary>
    /// The label may be null, unlike the node type, which is turned into an empty string. The
    /// argument order to ResolveNodeLabelAsync is map, branch, node.
    /// </summary>
    private async Task<string?> GetNodeLabelAsync(
        Guid mapId,
        Guid nodeId,
        Guid branchId,
        bool skipProjection,
        CancellationToken ct) =>
        await ResolveNodeLabelAsync(mapId, branchId, nodeId, skipProjection, ct);

    private async Task<Dictionary<Guid, List<PropertyWithInheritanceDto>>> ApplyObjectSourceBatchAsync(
        Guid mapId,
        Guid branchId,
        IReadOnlyCollection<Guid> nodeIds,
        Dictionary<Guid, List<PropertyWithInheritanceDto>> properties,
        CancellationToken ct)
    {
        // Resolves object-source values for all requested nodes in one call instead of one call
        // per node.
        var resolutions = await objectInstanceValues.GetAsync(mapId, branchId, nodeIds, ct);
        // Only nodes present in the resolutions are rewritten; other entries stay as they were. A
        // resolved node missing from the dictionary starts from an empty list and is added. The
        // passed dictionary is changed in place and also returned.
        foreach (var (nodeId, resolution) in resolutions)
            properties[nodeId] = ApplyObjectSourceValues(properties.GetValueOrDefault(nodeId, []), resolution);

        return properties;
    }
}
