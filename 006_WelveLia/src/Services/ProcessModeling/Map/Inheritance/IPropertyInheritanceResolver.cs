/*
 * Resolves node properties together with what they inherit, returning PropertyWithInheritanceDto
 * lists keyed by node Guid. ResolveSnapshot is synchronous and works on nodes, connectors,
 * templates and property states that the caller passes in. The async members take map and branch
 * ids instead and work on one node or a batch of requests. Wherever the tree type is optional, it
 * defaults to TreeType.Callout, and a published version can be given per call or per map id.
 */
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Shared.Enums;
using WelveLia.ViewModels.Map;

namespace WelveLia.Services.ProcessModeling.Map.Inheritance;

public interface IPropertyInheritanceResolver
{
    /// <summary>
    /// Takes no map or branch id and no token, so everything it works from comes through its
    /// arguments, and nodeIds picks the nodes to resolve.
    /// </summary>
    Dictionary<Guid, List<PropertyWithInheritanceDto>> ResolveSnapshot(
        IReadOnlyList<MapNodeDto> allNodes,
        IReadOnlyList<MapConnectorDto> allConnectors,
        IReadOnlySet<Guid> nodeIds,
        List<PropertyTemplateInfo> templates,
        Dictionary<Guid, List<NodePropertyState>> nodeProperties);

    Task<List<PropertyWithInheritanceDto>> ResolveAsync(
        Guid mapId,
        Guid branchId,
        Guid nodeId,
        List<NodePropertyState> directProperties,
        List<PropertyTemplateInfo> templates,
        CancellationToken ct,
        TreeType treeType = TreeType.Callout,
        int? publishedVersionNumber = null);

    Task<Dictionary<Guid, List<PropertyWithInheritanceDto>>> ResolveBatchAsync(
        IReadOnlyList<InheritanceBatchRequest> requests,
        List<PropertyTemplateInfo> templates,
        CancellationToken ct,
        TreeType treeType = TreeType.Callout,
        IReadOnlyDictionary<Guid, int>? publishedVersionByMapId = null);

    /// <summary>
    /// Adds readStates keyed by a (MapId, BranchId) tuple; here treeType and
    /// publishedVersionByMapId have no defaults, so a call that gives only requests, templates and
    /// a token binds to the overload above.
    /// </summary>
    Task<Dictionary<Guid, List<PropertyWithInheritanceDto>>> ResolveBatchAsync(
        IReadOnlyList<InheritanceBatchRequest> requests,
        List<PropertyTemplateInfo> templates,
        CancellationToken ct,
        TreeType treeType,
        IReadOnlyDictionary<Guid, int>? publishedVersionByMapId,
        IReadOnlyDictionary<(Guid MapId, Guid BranchId), MapReadState> readStates);

    /// <summary>
    /// Takes no treeType parameter, unlike ResolveAsync and ResolveBatchAsync, and combines the
    /// caller's nodes and connectors with a map and branch id.
    /// </summary>
    Task<Dictionary<Guid, List<PropertyWithInheritanceDto>>> ResolveBatchForCalloutsAsync(
        IReadOnlyList<MapNodeDto> allNodes,
        IReadOnlyList<MapConnectorDto> allConnectors,
        Guid mapId,
        Guid branchId,
        HashSet<Guid> nodeIds,
        List<PropertyTemplateInfo> templates,
        CancellationToken ct);
}
