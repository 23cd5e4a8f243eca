/*
 * Record for one step of an event path: activity, order, start and duration.
 */
namespace WelveLia.AI.Models.Graph.Dto;

public sealed record EventPathStep(
	Guid EventId,
	string ActivityName,
	int EventOrder,
	DateTime StartedAt,
	long DurationSeconds);
