/*
 * Collects read queries about a map, its branches and published versions, its node and connector
 * properties, and its links to other maps. Every method requires an explicit CancellationToken.
 * Three queries also take a UserDto: node properties, linkable maps and the level-change warning.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Application.DTOs.ProcessModeling.Versioning;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Projections.Models;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.ViewModels.Map;

namespace WelveLia.Services.ProcessModeling.Map;

public interface IMapQueryService
{
    Task<MapLiteDto> GetMapLiteAsync(Guid mapId, CancellationToken ct);

    Task<List<BranchVersionDto>> GetVersionsAsync(
        Guid mapId,
        CancellationToken ct);

    Task<List<DraftBranchDto>> GetDraftBranchesAsync(
        Guid mapId,
        CancellationToken ct);

    Task<NodePropertiesViewModel> GetNodePropertiesAsync(
        Guid mapId,
        Guid nodeId,
        Guid branchId,
        UserDto user,
        CancellationToken ct);

    Task<List<ConnectorPropertyState>> GetConnectorPropertiesAsync(
        Guid mapId,
        Guid connectorId,
        Guid branchId,
        CancellationToken ct);

    /// <summary>
    /// Published templates are selected by an int version number, whereas the node, connector and
    /// canvas queries select by branch id.
    /// </summary>
    Task<List<PropertyTemplateSnapshot>> GetPublishedPropertyTemplatesAsync(
        Guid mapId,
        int versionNumber,
        CancellationToken ct);

    /// <summary>
    /// Returns a read-only collection; the includeLevelMismatch flag comes from the caller with no
    /// default.
    /// </summary>
    Task<IReadOnlyCollection<AvailableMapDto>> GetAvailableMapsForLinkingAsync(
        Guid mapId,
        UserDto user,
        bool includeLevelMismatch,
        CancellationToken ct);

    Task<LinkedMapInfoDto> GetLinkedMapInfoAsync(
        Guid linkedMapId,
        CancellationToken ct);

    /// <summary>
    /// targetLevel is a byte, the same type the metadata service uses for map levels.
    /// </summary>
    Task<MapLevelChangeWarningDto> GetLevelChangeWarningAsync(
        Guid mapId,
        byte targetLevel,
        UserDto user,
        CancellationToken ct);

    Task<List<CanvasPropertyValueDto>> GetCanvasPropertyValuesAsync(
        Guid mapId,
        Guid branchId,
        int propertyTemplateId,
        CancellationToken ct);
}
