/*
 * A positional record for a tree node, identified by id and version.
 */
using WelveLia.Domain.Common.Enums;

namespace WelveLia.InputModels;

public record BaseNodeTreeItem(
	Guid Id,
	int Version,
	bool CanHaveChildren,
	Guid? ParentId = null,
	int? ParentVersionId = null,
	string? Type = null,
	Guid? sourceId = null)
{
}
