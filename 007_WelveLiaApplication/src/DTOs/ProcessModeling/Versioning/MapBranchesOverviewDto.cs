/*
 * Collects one map's draft branches and published versions into a single result.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Versioning;

public sealed record MapBranchesOverviewDto
{
	public required Guid MapId { get; init; }
	/// <summary>
	/// Both lists default to empty arrays, so unset lists are empty, not null.
	/// </summary>
	public IReadOnlyList<DraftBranchDto> Drafts { get; init; } = Array.Empty<DraftBranchDto>();
	public IReadOnlyList<PublishedVersionDto> PublishedVersions { get; init; } =
		Array.Empty<PublishedVersionDto>();
}
