using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Application.DTOs.ProcessModeling.Snapshots;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.ValueObjects;
using WelveLia.Projections.Models;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.ProcessModeling.Map.Export;
using WelveLia.ViewModels.Map;

namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// The readers take an optional int? publishedVersionNumber, while the two snapshot writers require
/// one. Version numbers here are int, while IMapApplicationService uses long.
/// </summary>
public interface IPropertyMaterializerService
{
    /// <summary>
    /// publishedVersionNumber is nullable but has no default, so it must be passed even when null.
    /// excludedNodeIds and ct are also required.
    /// </summary>
    Task<Dictionary<Guid, IReadOnlyList<ProcessModelProperty>>> GetSnapshotPropertiesAsync(
        MapAggregate aggregate,
        int? publishedVersionNumber,
        UserDto user,
        IReadOnlySet<Guid> excludedNodeIds,
        CancellationToken ct);

    /// <summary>
    /// Copies properties from the source (mainline/published) branch's SQL-level
    /// snapshots into ProcessProperty, including dynamic property values.
    /// </summary>
    Task SnapshotToProductAsync(
        Guid mapId,
        int publishedVersionNumber,
        Guid sourceBranchId,
        CancellationToken ct = default);

    /// <summary>
    /// Snapshots all property templates for a map at publish time.
    /// Captures the complete template state for offline access and viewer mode display.
    /// </summary>
    Task SnapshotPropertyTemplatesAsync(
        Guid mapId,
        int mapLevel,
        int publishedVersionNumber,
        Guid sourceBranchId,
        CancellationToken ct = default);

    /// <summary>
    /// Takes the same map id and int version number that SnapshotPropertyTemplatesAsync is given.
    /// </summary>
    Task<List<PropertyTemplateSnapshot>> GetPropertyTemplateSnapshotsAsync(
        Guid mapId,
        int publishedVersionNumber,
        CancellationToken ct = default);

    /// <summary>
    /// Same shape as IMapQueryService.GetNodePropertiesAsync, plus an optional published version
    /// that defaults to null.
    /// </summary>
    Task<NodePropertiesViewModel> GetNodePropertiesAsync(
        Guid mapId,
        Guid nodeId,
        Guid branchId,
        UserDto user,
        int? publishedVersionNumber = null,
        CancellationToken ct = default);

    /// <summary>
    /// Lightweight loader scoped to a specific node + template set. Skips the
    /// dynamic-actualization + frame-inheritance plumbing in
    /// <see cref="GetNodePropertiesAsync"/> — used by the runtime cascade
    /// resolver where it only needs raw values per node.
    /// </summary>
    Task<List<NodePropertyState>> GetNodePropertiesByTemplateIdsAsync(
        Guid mapId,
        Guid nodeId,
        Guid branchId,
        List<int> propertyTemplateIds,
        int? publishedVersionNumber = null,
        CancellationToken ct = default);

    /// <summary>
    /// Annotates each property with its <see cref="NodePropertyState.DynamicUsedBy"/> count using
    /// <paramref name="mapIds"/> as the scope. Runs one sub-query per template rather than scanning
    /// all descendants. Used by the aggregate resolver where the map list is already known.
    /// </summary>
    Task ActualizeDynamicPropertiesBatchAsync(
        List<NodePropertyState> properties,
        HashSet<Guid> mapIds,
        CancellationToken ct = default);

    /// <summary>
    /// Gets property values for a specific template across all elements (nodes, connectors, map-level).
    /// </summary>
    Task<Dictionary<Guid, CanvasPropertyValueDto>> GetCanvasPropertyValuesAsync(
        Guid mapId,
        Guid branchId,
        IReadOnlyList<MapNodeDto> allNodes,
        IReadOnlyList<MapConnectorDto> allConnectors,
        int propertyTemplateId,
        CancellationToken ct = default);

    /// <summary>
    /// Gets ALL property values for every element (nodes, connectors, map-level) from all templates in a single query.
    /// </summary>
    Task<List<CanvasPropertyValueDto>> GetAllCanvasPropertyValuesAsync(
        Guid mapId,
        Guid branchId,
        IReadOnlyList<MapNodeDto> allNodes,
        IReadOnlyList<MapConnectorDto> allConnectors,
        CancellationToken ct = default);

    /// <summary>
    /// Gets property values formatted for export with resolved template names.
    /// </summary>
    Task<List<ExportPropertyValueDto>> GetExportPropertyValuesAsync(
        Guid mapId,
        Guid branchId,
        IReadOnlyList<MapNodeDto> allNodes,
        IReadOnlyList<MapConnectorDto> allConnectors,
        CancellationToken ct = default);

    /// <summary>
    /// Gets all connector properties for a connector, resolving from published/product/dynamic source.
    /// </summary>
    Task<List<ConnectorPropertyState>> GetConnectorPropertiesAsync(
        Guid mapId,
        Guid connectorId,
        Guid branchId,
        int? publishedVersionNumber = null,
        CancellationToken ct = default);

    /// <summary>
    /// TElement appears only in the constraint and not in any parameter, so it can never be
    /// inferred and must be written at every call. Returns an array, and ct here is named token.
    /// </summary>
    Task<ElementProperties[]> GetMapElementsProperties<TElement>(MapDescriptor map, CancellationToken token)
        where TElement : PropertyStateBase;
}
