/*
 * Immutable records describing a graph of typed, optionally labelled nodes and directed flows.
 */
namespace WelveLia.Mining.Models;

public sealed record BpmnGraphNode(string Id, BpmnNodeType Type, string Label = "");
/// <summary>
/// Flows name their endpoints by string only; nothing here checks that they match a node Id.
/// </summary>
public sealed record BpmnGraphFlow(string Source, string Target);

public sealed record BpmnGraph(IReadOnlyList<BpmnGraphNode> Nodes, IReadOnlyList<BpmnGraphFlow> Flows);
