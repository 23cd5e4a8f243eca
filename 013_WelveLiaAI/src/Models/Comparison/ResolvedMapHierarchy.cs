/*
 * Plain data records for a resolved map hierarchy: each ResolvedMap holds its nodes and the
 * connectors linking them, and ResolvedMapHierarchy indexes those maps by id under a root map.
 */
using System.Collections.Generic;

namespace WelveLia.AI.Models.Comparison;

public sealed record ResolvedMapNode(System.Guid NodeId, BpmnNodeKind Kind, string? Label, System.Guid? NestedMapId);

/// <summary>
/// Endpoints are node ids rather than node objects, and nothing here checks that they match a node
/// in the same map's Nodes list.
/// </summary>
public sealed record ResolvedMapConnector(System.Guid FromNodeId, System.Guid ToNodeId);

public sealed record ResolvedMap(
    System.Guid MapId,
    string Title,
    long ResolvedVersion,
    System.DateTimeOffset? PublishedAt,
    bool IsTaskLevel,
    IReadOnlyList<ResolvedMapNode> Nodes,
    IReadOnlyList<ResolvedMapConnector> Connectors);

/// <summary>Layering output of <c>IMapHierarchyResolver</c> + the resolved version of each reachable map.</summary>
public sealed record ResolvedMapHierarchy(
    System.Guid RootMapId,
    System.DateTimeOffset? AsOf,
    IReadOnlyDictionary<System.Guid, ResolvedMap> MapsById,
    bool IsTruncated);
