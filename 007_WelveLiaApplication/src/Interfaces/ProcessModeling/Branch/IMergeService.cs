/*
 * Declares one asynchronous operation that publishes a draft branch of an aggregate and returns a
 * publish result.
 */
using WelveLia.Application.DTOs.ProcessModeling.Versioning;

namespace WelveLia.Application.Interfaces.ProcessModeling.Branch;

public interface IMergeService
{
        Task<PublishResultDto> PublishDraftAsync(Guid aggregateId, Guid sourceDraftBranchId, Guid userId, bool isApproved = false, CancellationToken ct = default);
}
