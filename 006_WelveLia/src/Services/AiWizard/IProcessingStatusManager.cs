/*
 * Contract for storing, reading, updating and removing job status records keyed by a string job
 * ID, with a lookup of a user's active job by user ID.
 */
using WelveLia.Application.DTOs.AiWizard;

namespace WelveLia.Services.AiWizard;

public interface IProcessingStatusManager
{
    Task SetStatusAsync(string jobId, ProcessingStatusDto status, CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, so callers must handle null.
    /// </summary>
    Task<ProcessingStatusDto?> GetStatusAsync(string jobId, CancellationToken ct = default);
    Task<ProcessingStatusDto?> GetActiveJobForUserAsync(Guid userId, CancellationToken ct = default);
    Task RemoveStatusAsync(string jobId, CancellationToken ct = default);
    Task UpdateProgressAsync(string jobId, int progress, ProcessingProgressDto currentProgress, CancellationToken ct = default);
    /// <summary>
    /// Completion, failure and cancellation are recorded through separate methods, which carry a
    /// result, an error message or nothing.
    /// </summary>
    Task MarkAsCompletedAsync(string jobId, ProcessingResultDto result, CancellationToken ct = default);
    Task MarkAsFailedAsync(string jobId, string errorMessage, CancellationToken ct = default);
    Task MarkAsCancelledAsync(string jobId, CancellationToken ct = default);
}
