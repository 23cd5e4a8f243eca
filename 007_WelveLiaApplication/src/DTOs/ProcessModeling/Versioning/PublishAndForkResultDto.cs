/*
 * Adds a draft branch id to every field of a publish result.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Versioning;

public record PublishAndForkResultDto : PublishResultDto
{
	public required Guid NewDraftBranchId { get; init; }
}
