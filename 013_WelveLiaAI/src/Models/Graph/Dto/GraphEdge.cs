/*
 * Record for a labelled edge from a start vertex to an end vertex, with optional properties.
 */
namespace WelveLia.AI.Models.Graph.Dto;

public sealed record GraphEdge(
	string Label,
	Guid StartId,
	string StartLabel,
	Guid EndId,
	string EndLabel,
	Dictionary<string, object?>? Properties = null);
