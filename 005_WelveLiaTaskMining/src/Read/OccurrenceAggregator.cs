/*
 * Builds per-object time and count aggregates for one analysis run, limited to a set of traces,
 * for two kinds of mined objects: operations and episode processes. Each aggregate method loads
 * the run's object definitions and the object's executions in the scoped traces, groups executions
 * by object id, sums their durations, and splits counts and durations by the recorder each trace
 * maps to. Complexity signals combine stored fields with derived values: distinct app counts per
 * operation and a variant count parsed from JSON for processes. The two signal methods compute the
 * same signals for every object in the run, keyed by local id, with no trace filter.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using WelveLia.TaskMining.Models;
using WelveLia.TaskMining.Persistence;

namespace WelveLia.TaskMining.Read;

public class OccurrenceAggregator
{
    private readonly TaskMiningDbContext _context;

    public OccurrenceAggregator(TaskMiningDbContext context) => _context = context;

    public async Task<IReadOnlyList<ObjectAggregate>> AggregateOperationsAsync(int runId, TraceScope scope, CancellationToken cancellationToken)
    {
        // An empty scope returns an empty list without touching the database.
        if (scope.TraceIds.Count == 0)
        {
            return [];
        }

        // Copied into a list so EF Core can translate the Contains call into an IN filter.
        var traceIds = scope.TraceIds.ToList();
        var occurrences = await _context.Operations
            .Where(operation => operation.RunId == runId)
            .Select(operation => new { operation.Id, operation.LocalId, operation.LlmName, operation.Length, operation.Variants, operation.AutomationPotential })
            .ToListAsync(cancellationToken);

        var executions = await _context.TraceOperations
            .Where(record => record.RunId == runId && traceIds.Contains(record.TraceId))
            .Select(record => new { record.OperationId, record.TraceId, record.DurationS, record.App })
            .ToListAsync(cancellationToken);

        // App counts cover every trace of the run, not only the scoped traces.
        var appCountByOperation = await AppCountByOperationAsync(runId, cancellationToken);
        var result = new List<ObjectAggregate>();
        // Only operations with at least one execution in scope get an aggregate; unexecuted
        // operations are absent from the result.
        foreach (var group in executions.GroupBy(record => record.OperationId))
        {
            var occurrence = occurrences.FirstOrDefault(item => item.Id == group.Key);
            if (occurrence is null) continue;
            // Executions whose trace has no recorder entry still count toward the total and count
            // but are left out of both per-recorder dictionaries, so those sums can be smaller
            // than the totals.
            var byCase = group.Where(record => scope.RecorderByTrace.ContainsKey(record.TraceId))
                .GroupBy(record => scope.RecorderByTrace[record.TraceId])
                .ToList();
            var total = group.Sum(record => record.DurationS);
            // A blank name falls back to a label built from the local id, for example local id 7
            // gives "Операция 7".
            result.Add(new ObjectAggregate(occurrence.LocalId,
                string.IsNullOrWhiteSpace(occurrence.LlmName) ? $"Операция {occurrence.LocalId}" : occurrence.LlmName,
                total, group.Count(), occurrence.AutomationPotential,
                new ComplexitySignals(occurrence.Length, occurrence.Variants, appCountByOperation.GetValueOrDefault(occurrence.Id)),
                byCase.ToDictionary(item => item.Key, item => item.Count()),
                byCase.ToDictionary(item => item.Key, item => item.Sum(record => record.DurationS))));
        }

        return result;
    }

    public async Task<IReadOnlyList<ObjectAggregate>> AggregateProcessesAsync(int runId, TraceScope scope, CancellationToken cancellationToken)
    {
        if (scope.TraceIds.Count == 0)
        {
            return [];
        }

        var traceIds = scope.TraceIds.ToList();
        var processes = await _context.EpisodeProcesses
            .Where(process => process.RunId == runId)
            .Select(process => new { process.Id, process.LocalId, process.LlmName, process.CoreSize,
                process.Coherence, process.AutomationPotential, process.VariantSequencesJson })
            .ToListAsync(cancellationToken);
        var raw = await _context.EpisodeProcessOccurrences
            .Where(occurrence => occurrence.RunId == runId && traceIds.Contains(occurrence.TraceId))
            .Select(occurrence => new { occurrence.EpisodeProcessId, occurrence.TraceId,
                occurrence.StartTs, occurrence.EndTs })
            .ToListAsync(cancellationToken);
        // Duration is computed in memory as the span from start to end in seconds; a start of
        // 10:00:00 and an end of 10:01:30 gives 90.
        var occurrences = raw.Select(occurrence => new
        {
            occurrence.EpisodeProcessId,
            occurrence.TraceId,
            DurationS = (occurrence.EndTs - occurrence.StartTs).TotalSeconds
        }).ToList();

        var result = new List<ObjectAggregate>();
        foreach (var group in occurrences.GroupBy(occurrence => occurrence.EpisodeProcessId))
        {
            var process = processes.FirstOrDefault(item => item.Id == group.Key);
            if (process is null) continue;
            var byCase = group.Where(occurrence => scope.RecorderByTrace.ContainsKey(occurrence.TraceId))
                .GroupBy(occurrence => scope.RecorderByTrace[occurrence.TraceId])
                .ToList();
            var total = group.Sum(occurrence => occurrence.DurationS);
            // The third signal is one minus coherence, so a coherence of 0.8 yields 0.2.
            result.Add(new ObjectAggregate(process.LocalId,
                string.IsNullOrWhiteSpace(process.LlmName) ? $"Процесс {process.LocalId}" : process.LlmName,
                total, group.Count(), process.AutomationPotential,
                new ComplexitySignals(process.CoreSize, VariantCount(process.VariantSequencesJson), 1 - process.Coherence),
                byCase.ToDictionary(item => item.Key, item => item.Count()),
                byCase.ToDictionary(item => item.Key, item => item.Sum(occurrence => occurrence.DurationS))));
        }

        return result;
    }

    public async Task<IReadOnlyDictionary<int, ComplexitySignals>> RunOperationSignalsAsync(int runId, CancellationToken cancellationToken)
    {
        // Operations with no recorded app get 0 from GetValueOrDefault.
        var appCountByOperation = await AppCountByOperationAsync(runId, cancellationToken);
        var operations = await _context.Operations
            .Where(operation => operation.RunId == runId)
            .Select(operation => new { operation.Id, operation.LocalId, operation.Length, operation.Variants })
            .ToListAsync(cancellationToken);

        // ToDictionary throws if two operations in the run share a local id.
        return operations.ToDictionary(
            operation => operation.LocalId,
            operation => new ComplexitySignals(operation.Length, operation.Variants,
                appCountByOperation.GetValueOrDefault(operation.Id)));
    }

    public async Task<IReadOnlyDictionary<int, ComplexitySignals>> RunProcessSignalsAsync(int runId, CancellationToken cancellationToken)
    {
        var processes = await _context.EpisodeProcesses
            .Where(process => process.RunId == runId)
            .Select(process => new { process.LocalId, process.CoreSize, process.Coherence, process.VariantSequencesJson })
            .ToListAsync(cancellationToken);

        return processes.ToDictionary(
            process => process.LocalId,
            process => new ComplexitySignals(process.CoreSize, VariantCount(process.VariantSequencesJson), 1 - process.Coherence));
    }

    private async Task<IReadOnlyDictionary<int, double>> AppCountByOperationAsync(int runId, CancellationToken cancellationToken)
    {
        // Distinct over operation and app pairs counts each app once per operation; records
        // without an app are excluded. Apps A, A and B for one operation give 2.
        var traceOperationApps = await _context.TraceOperations
            .Where(record => record.RunId == runId && record.App != null)
            .Select(record => new { record.OperationId, record.App })
            .Distinct()
            .ToListAsync(cancellationToken);

        return traceOperationApps.GroupBy(row => row.OperationId).ToDictionary(
            group => group.Key,
            group => (double)group.Count());
    }

    /// <summary>
    /// Counts the top-level elements of the JSON array. Blank input, a null result, an empty array
    /// or JSON that fails to parse all give 1, so the result is never below 1.
    /// </summary>
    private static double VariantCount(string? variantSequencesJson)
    {
        if (string.IsNullOrWhiteSpace(variantSequencesJson))
        {
            return 1;
        }

        try
        {
            // JSON that is not an array fails deserialization with a JsonException and so also
            // falls back to 1.
            var variants = JsonConvert.DeserializeObject<List<object>>(variantSequencesJson);
            return variants is null || variants.Count == 0 ? 1 : variants.Count;
        }
        catch (JsonException)
        {
            return 1;
        }
    }
}
