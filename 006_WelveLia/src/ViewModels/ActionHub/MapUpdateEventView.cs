/*
 * Describes one update to a map on a branch; the failed action ids, succeeded commands and
 * affected inheritance node ids are left out of the written JSON when null, so a listener sees
 * only the collections that were set.
 */
using System.Text.Json.Serialization;

using WelveLia.Application.Commands.Map;

namespace WelveLia.ViewModels.ActionHub;

public record MapUpdateEventView
{
	public required Guid MapId { get; init; }
	public required Guid BranchId { get; init; }

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public IReadOnlyCollection<string>? FailActionIds { get; init; }

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public IReadOnlyCollection<BaseMapCommand>? SucceededCommands { get; init; }

	public bool IsTreeChanged { get; init; }

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public IReadOnlyCollection<Guid>? AffectedInheritanceNodeIds { get; init; }
}
