/*
 * Reads an AutomationCandidateSnapshot for a source named by kind, local id and department, and
 * exposes a current run id that may be null.
 */
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Services.TaskMining.Dtos;

namespace WelveLia.Services.TaskMining.Interfaces;
public interface ISourceSnapshotReader
{
    Task<int?> GetCurrentRunIdAsync(CancellationToken cancellationToken);

    /// <summary>
    /// hint is optional with a null default, which is why it follows the token.
    /// </summary>
    Task EnsureCurrentEpochSelectedAsync(
        CancellationToken cancellationToken,
        string hint = null);

    Task<AutomationCandidateSnapshot> ReadAsync(
        AutomationCandidateSourceKind sourceKind,
        int localId,
        string department,
        CancellationToken cancellationToken);
}
