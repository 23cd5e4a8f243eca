/*
 * Describes one published version: its branch, number, time and source branch.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Versioning;

public record PublishedVersionDto
{
	public required Guid BranchId { get; init; }
	public required int VersionNumber { get; init; }
	public required DateTimeOffset Timestamp { get; init; }
	public required Guid SourceBranchId { get; init; }
	/// <summary>
	/// Defaults to false when not set.
	/// </summary>
	public bool IsApproved { get; init; }
}
