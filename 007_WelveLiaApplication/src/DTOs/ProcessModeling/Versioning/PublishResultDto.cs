/*
 * Result of a publish; all four properties are required, so every initializer must set them.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Versioning;

public record PublishResultDto
{
	public required Guid MapId { get; init; }
	public required Guid TargetBranchId { get; init; }
	public required DateTimeOffset Timestamp { get; init; }
	public required int NewPublishedVersionNumber { get; init; }
}
