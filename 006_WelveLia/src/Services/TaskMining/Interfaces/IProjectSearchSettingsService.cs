using WelveLia.Domain.TaskRecorder.Entities;

namespace WelveLia.Services.TaskMining.Interfaces;

public interface IProjectSearchSettingsService
{
    /// <summary>
    /// Returns the recalculated settings for the project.
    /// </summary>
    Task<ProcessSearchSettings> RecalculateMarkupParametersAsync(Guid projectId,
        CancellationToken cToken = new CancellationToken());

    /// <summary>
    /// Returns the project's search settings with its event masks.
    /// </summary>
    Task<ProcessSearchSettings> GetProjectSearchSettings(Guid projectId, CancellationToken cToken = default);
}
