/*
 * Builds the action breakdown of one process in the selected epoch run. It resolves the process by
 * local id, optionally limited to allowed departments, and loads its occurrence windows. It then
 * keeps the trace operations that fall inside those windows and hands their durations and
 * operation sequences to ProcessCompositionCalculator. Actions below the share threshold are
 * dropped, the rest are capped, and each is named from its cluster record.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.TaskMining.Orchestration;
using WelveLia.TaskMining.Persistence;
using WelveLia.TaskMining.Read.Dtos;

namespace WelveLia.TaskMining.Read;

public class ProcessCompositionService
{
    /// <summary>
    /// A percentage, compared against the calculator's fractional share multiplied by 100.
    /// </summary>
    public const double MinSharePercent = 3;
    /// <summary>
    /// The cap applies after the threshold filter, so it limits only actions that already passed
    /// it.
    /// </summary>
    public const int MaxActions = 15;
    private readonly TaskMiningDbContext _context;
    private readonly ModelStore _modelStore;

    public ProcessCompositionService(TaskMiningDbContext context, ModelStore modelStore)
    {
        _context = context;
        _modelStore = modelStore;
    }

    /// <summary>
    /// Строит состав выбранного процесса по его операциям, углубляя его действиями:
    /// доля каждого действия — доля суммарной длительности процесса.
    /// </summary>
    public async Task<ProcessCompositionDto?> GetAsync(int localId, CancellationToken cancellationToken, IReadOnlySet<string>? allowedDepartments = null)
    {
        // With no selected epoch run, nothing can be resolved and the method returns null.
        var run = await _modelStore.GetSelectedEpochRunIdAsync(cancellationToken);
        if (run is null)
        {
            return null;
        }

        var processes = _context.EpisodeProcesses
            .Where(process => process.RunId == run.Value && process.LocalId == localId);
        // Under a department policy the process needs an occurrence on an allowed-department trace, as its details do.
        if (allowedDepartments is not null)
        {
            var idsAllowed = ProcessReadService.AllowedDepartmentProcessIds(_context, run.Value, allowedDepartments);
            processes = processes.Where(process => idsAllowed.Contains(process.Id));
        }
        var processId = await processes
            .Select(process => (int?)process.Id)
            .FirstOrDefaultAsync(cancellationToken);

        // A local id not found in the selected run, or outside the allowed departments, also gives null.
        if (processId is null)
        {
            return null;
        }

        var occurrences = await _context.EpisodeProcessOccurrences
            .Where(occurrence => occurrence.RunId == run.Value && occurrence.EpisodeProcessId == processId.Value)
            .Select(occurrence => new
            {
                occurrence.TraceId,
                occurrence.StartTs,
                occurrence.EndTs,
            })
            .ToListAsync(cancellationToken);

        // These traces limit the operation query to traces where the process occurs at least once.
        var traceIds = occurrences.Select(instance => instance.TraceId).Distinct().ToList();

        var operations = await _context.TraceOperations
            .Where(record => record.RunId == run.Value && traceIds.Contains(record.TraceId))
            .Select(record => new
            {
                record.TraceId,
                record.OperationId,
                record.StartTs,
                record.EndTs,
                record.DurationS,
            })
            .ToListAsync(cancellationToken);

        // Процесс суммируется по своим операциям: операция учитывается, только если
        // лежит внутри окна одного из вхождений процесса.
        var windowsByTrace = occurrences
            .GroupBy(instance => instance.TraceId)
            .ToDictionary(
                group => group.Key,
                group => group.Select(instance => (instance.StartTs, instance.EndTs)).ToList());

        // The dictionary lookup cannot miss, because every operation was loaded from a trace in
        // traceIds. An operation that only partly overlaps a window is dropped. One that lies
        // inside several windows is still counted once.
        var operationTimes = operations
            .Where(record => windowsByTrace[record.TraceId]
                .Any(window => record.StartTs >= window.StartTs && record.EndTs <= window.EndTs))
            .Select(record => new OperationTime(record.OperationId, record.DurationS))
            .ToList();

        var operationIds = operationTimes.Select(occurrence => occurrence.OperationId).Distinct().ToList();

        // Each kept operation's Sequence is what the calculator breaks down into actions.
        var sequences = await _context.Operations
            .Where(operation => operation.RunId == run.Value && operationIds.Contains(operation.Id))
            .ToDictionaryAsync(operation => operation.Id, operation => operation.Sequence, cancellationToken);

        var actions = ProcessCompositionCalculator.ActionShares(operationTimes, sequences);

        // For example, a share of 0.034 becomes 3.4 and is kept, while 0.029 becomes 2.9 and is
        // dropped.
        var significant = actions
            .Where(share => share.Share * 100 >= MinSharePercent)
            .Take(MaxActions)
            .Select(share => new { share, localId = int.TryParse(share.ClusterId, out var parsed) ? parsed : -1 })
            .ToList();

        var clusterLocalIds = significant.Select(item => item.localId).ToList();

        var clusters = await _context.Clusters
            .Where(cluster => cluster.RunId == run.Value && clusterLocalIds.Contains(cluster.LocalId))
            .ToDictionaryAsync(
                cluster => cluster.LocalId,
                cluster => new { cluster.LlmName, cluster.IsMute },
                cancellationToken);

        var composition = significant
            .Select(item =>
            {
                var hasCluster = clusters.TryGetValue(item.localId, out var cluster);
                // Falls back to a numbered label when the cluster is missing or its name is blank.
                var cname = hasCluster && !string.IsNullOrWhiteSpace(cluster!.LlmName)
                    ? cluster.LlmName!
                    : $"Кластер {item.localId}";

                // The share is rounded to one decimal, so 0.0347 becomes 3.5. Without a cluster
                // record, the action is never reported as mute.
                return new ProcessActionDto(item.localId, cname, Math.Round(item.share.Share * 100, 1), hasCluster && cluster!.IsMute);
            })
            .ToList();

        // The total includes time from actions that were filtered out, so the shown percentages
        // need not add up to 100.
        return new ProcessCompositionDto(operationTimes.Sum(occurrence => occurrence.DurationS), MinSharePercent, composition);
    }
}
