/*
 * Record for a labelled graph vertex identified by Guid, with a nullable property dictionary.
 */
namespace WelveLia.AI.Models.Graph.Dto;

public sealed record GraphVertex(
	string Label,
	Guid Id,
	Dictionary<string, object?>? Properties);
