using WelveLia.AI.Models.Comparison;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Comparison;

/// <summary>
/// Результат развёртки одной BPMN-иерархии: DFG, пути активностей,
/// привязки активностей к узлам карт и признак усечения.
/// </summary>
public sealed record BpmnFlattenResult(
    DirectlyFollowsGraph Dfg,
    IReadOnlyDictionary<string, IReadOnlyList<string>> ActivityPaths,
    IReadOnlyDictionary<string, IReadOnlyList<MapNodeRef>> ActivityAnchors,
    bool IsTruncated);
