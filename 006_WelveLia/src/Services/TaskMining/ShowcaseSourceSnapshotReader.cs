/*
 * Builds automation-candidate snapshots from Task Mining read models. ReadAsync picks the process
 * or the operation read service by source kind, and one of two ToSnapshot overloads maps the
 * result into the same snapshot shape. Each overload merges the variant sequences against the
 * candidate's flow. The model store is used only to report or ensure the selected epoch; ReadAsync
 * itself does not consult it.
 */
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Services.TaskMining.Dtos;
using WelveLia.Services.TaskMining.Interfaces;

namespace WelveLia.Services.TaskMining;

/// <summary>
/// Источник снимков кандидатов автоматизации, читающий данные Task Mining (<c>WelveLia.TaskMining</c>).
/// </summary>
public class ShowcaseSourceSnapshotReader(
    WelveLia.TaskMining.Read.ProcessReadService processReadService,
    WelveLia.TaskMining.Read.OperationReadService operationReadService,
    WelveLia.TaskMining.Orchestration.ModelStore modelStore) : ISourceSnapshotReader
{
    private readonly WelveLia.TaskMining.Read.ProcessReadService _processReadService = processReadService;
    private readonly WelveLia.TaskMining.Read.OperationReadService _operationReadService = operationReadService;
    private readonly WelveLia.TaskMining.Orchestration.ModelStore _modelStore = modelStore;

    // Возвращает идентификатор запуска выбранной эпохи.
    public async Task<int?> GetCurrentRunIdAsync(CancellationToken cancellationToken) =>
        await _modelStore.GetSelectedEpochRunIdAsync(cancellationToken);

    /// <summary>
    /// Гарантирует, что в хранилище моделей выбрана текущая эпоха.
    /// </summary>
    public Task EnsureCurrentEpochSelectedAsync(CancellationToken cancellationToken, string? hint = null) =>
        _modelStore.EnsureCurrentEpochSelectedAsync(cancellationToken, hint);

    public async Task<AutomationCandidateSnapshot?> ReadAsync(
        AutomationCandidateSourceKind sourceKind,
        int localId,
        string department,
        CancellationToken cancellationToken)
    {
        // Only the Process kind goes to the process service; every other kind is read as an
        // operation.
        if (sourceKind == AutomationCandidateSourceKind.Process)
        {
            var process = await _processReadService.GetDetailsAsync(localId, department, cancellationToken, null);
            // A missing process or operation yields null rather than an exception, so callers must
            // handle an absent candidate.
            return process is null ? null : ToSnapshot(process.Header, process.VariantSequences);
        }

        var operation = await _operationReadService.GetDetailsAsync(localId, department, 0, 0, null, cancellationToken);
        return operation is null ? null : ToSnapshot(operation);
    }

    internal static AutomationCandidateSnapshot ToSnapshot(
        WelveLia.TaskMining.Read.Dtos.ProcessListItemDto header,
        IReadOnlyList<WelveLia.TaskMining.Read.Dtos.VariantSequenceDto>? variantSequences = null)
    {
        var flow = header.Flow;
        // A null variant list is treated as empty, so Merge still runs against the header flow.
        var variants = AutomationCandidateVariants.Merge(variantSequences ?? [], flow);

        return new AutomationCandidateSnapshot(
            header.Name,
            header.ObjectType,
            header.AutomationPotential,
            header.Support,
            header.AvgDurationS,
            header.Coherence,
            flow,
            header.PerformerNames,
            variants,
            variants.Count);
    }

    internal static AutomationCandidateSnapshot ToSnapshot(WelveLia.TaskMining.Read.Dtos.OperationDetailsDto details)
    {
        // For operations the flow is the ordered list of step cluster names, which also serves as
        // the reference for merging variants.
        var flow = details.Steps.Select(static step => step.ClusterName).ToList();
        var variants = AutomationCandidateVariants.Merge(details.VariantSequences, flow);

        // Operations carry no object type or coherence, so these are fixed to null and 0; the
        // variant count is taken from the merged list, not from the source sequences.
        return new AutomationCandidateSnapshot(
            details.Header.Name,
            null,
            details.Header.AutomationPotential,
            details.Header.Support,
            details.Header.AvgDurationS,
            0,
            flow,
            details.Performers.Select(static performer => performer.EmployeeName).ToList(),
            variants,
            variants.Count);
    }
}
