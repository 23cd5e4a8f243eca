/*
 * Declares adding an FTE process estimate, reading one by optional project id, and reading an
 * extended estimate from an existing estimate, a project id and an optional action count.
 */
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.InputModels;

namespace WelveLia.Services.Interfaces;

public interface IProcessEstimateService
{
    Task AddFteEstimate(AddFteProcessEstimateRequest fteProcessModel);
    Task<FteProcessEstimate> GetFteProcessEstimate(Guid? projectId, CancellationToken cancellationToken = default);

    Task<ExtendedFteProcessEstimate> GetExtendedFteProcessEstimateByProjectId(FteProcessEstimate estimate, Guid? projectId,
        int? actionsCount = null, CancellationToken cancellationToken = default);
}
