/*
 * Immutable records for a BPMN control-flow graph: labelled, typed nodes, plus directed edges that
 * name their endpoints by id strings.
 */
namespace WelveLia.AI.Models.Comparison;

public sealed record BpmnControlFlowNode(string Id, BpmnNodeKind Kind, string Label);

public sealed record BpmnControlFlowEdge(string SourceId, string TargetId);

public sealed record BpmnControlFlowGraph(
    IReadOnlyList<BpmnControlFlowNode> Nodes,
    IReadOnlyList<BpmnControlFlowEdge> Edges);
