/*
 * Contract for asynchronously running process-map clustering for a clustering job.
 */
using WelveLia.Application.DTOs;
using WelveLia.Application.DTOs.AiWizard;

namespace WelveLia.Services.AiWizard;

public interface IProcessClusteringService
{
    Task ClusterProcessMapsAsync(
        ClusteringJobDto job,
        CancellationToken ct);
}
