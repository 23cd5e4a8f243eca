/*
 * Applies one day of mining output to an epoch run and saves it in a single SaveChanges call. A
 * day already recorded in AppliedDays is skipped. Otherwise it adds the day's trace, occurrence
 * and operation-trace rows and adds the day's totals onto the epoch's operation, cluster and
 * episode records, matched by local id. Items whose local id has no match are dropped. It then
 * rebuilds target concentration, rescores automation potential across all the epoch's operations,
 * and recomputes support ratios before adding the applied-day marker.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.TaskMining.Ingest.Dtos;
using WelveLia.TaskMining.Models;
using WelveLia.TaskMining.Persistence;
using WelveLia.TaskMining.Read;

namespace WelveLia.TaskMining.Ingest;

/// <summary>
/// Merges one day of mining output into an epoch, tracking per-operation target spread so
/// automation potential is recomputed from the epoch's own targets every time a day is applied.
/// </summary>
public class ApplyIngestService
{
    private readonly TaskMiningDbContext dbContext;

    public ApplyIngestService(TaskMiningDbContext context)
    {
        dbContext = context;
    }

    /// <summary>
    /// Every DTO list refers to epoch records by their LocalId, not their database Id, so each
    /// section first loads the epoch's records into dictionaries keyed by LocalId.
    /// </summary>
    public async Task IngestDayAsync(
        int epochRunId,
        DateOnly day,
        IReadOnlyList<OperationDayDto> operationDays,
        IReadOnlyList<TraceOperationDto> traceOperations,
        IReadOnlyList<TraceTimeDto> traceTimes,
        IReadOnlyList<ClusterDayDto> clusterDays,
        IReadOnlyList<EpisodeOccurrenceDto> episodeOccurrences,
        CancellationToken cancellationToken)
    {
        // This check makes re-ingesting the same epoch and day a no-op, so counters such as
        // Support are not added twice.
        if (await dbContext.AppliedDays.AnyAsync(applied => applied.EpochRunId == epochRunId && applied.Day == day, cancellationToken))
        {
            return;
        }

        // ToDictionaryAsync throws if two operations in the run share a LocalId.
        Dictionary<int, OperationRecord> operations = await dbContext.Operations
            .Where(operation => operation.RunId == epochRunId)
            .ToDictionaryAsync(operation => operation.LocalId, cancellationToken);

        foreach (TraceTimeDto traceTime in traceTimes)
        {
            dbContext.TraceTimes.Add(new TraceTimeRecord
            {
                RunId = epochRunId,
                TraceId = traceTime.TraceId,
                TraceDate = DateOnly.TryParse(traceTime.TraceDate, out DateOnly parsed) ? parsed : null,
                RoutineSeconds = traceTime.RoutineSeconds,
                ActiveSeconds = traceTime.ActiveSeconds,
                FirstEventTs = EpochSecondsToUtc(traceTime.FirstEpoch),
                LastEventTs = EpochSecondsToUtc(traceTime.LastEpoch),
            });
        }

        foreach (TraceOperationDto traceOperation in traceOperations)
        {
            if (!operations.TryGetValue(traceOperation.OperationLocalId, out OperationRecord? operation))
            {
                continue;
            }

            dbContext.TraceOperations.Add(new TraceOperationRecord
            {
                RunId = epochRunId,
                TraceId = traceOperation.TraceId,
                OperationId = operation.Id,
                OccurrenceIndex = traceOperation.OccurrenceIndex,
                StartTs = EpochSecondsToUtc(traceOperation.StartEpoch) ?? DateTime.UtcNow,
                EndTs = EpochSecondsToUtc(traceOperation.EndEpoch) ?? DateTime.UtcNow,
                DurationS = traceOperation.DurationS,
                App = string.IsNullOrEmpty(traceOperation.App) ? null : traceOperation.App,
                Target = string.IsNullOrEmpty(traceOperation.Target) ? null : traceOperation.Target,
            });
        }

        foreach (OperationDayDto operationDay in operationDays)
        {
            if (!operations.TryGetValue(operationDay.OperationLocalId, out OperationRecord? operation))
            {
                continue;
            }

            operation.Support += operationDay.Support;
            operation.TotalDurationS += operationDay.TotalDurationS;
            operation.RepetitionTotal += operationDay.RepetitionTotal;
            operation.OccurrenceCount += operationDay.OccurrenceCount;
            // The average is rebuilt from the cumulative totals rather than averaged across days.
            // For example, 300 seconds over 4 occurrences gives 75. Math.Max keeps the divisor at
            // least 1 when there are no occurrences.
            operation.AvgDurationS = operation.TotalDurationS / Math.Max(operation.OccurrenceCount, 1);
        }

        Dictionary<int, ClusterRecord> clusters = await dbContext.Clusters
            .Where(cluster => cluster.RunId == epochRunId)
            .ToDictionaryAsync(cluster => cluster.LocalId, cancellationToken);
        foreach (ClusterDayDto clusterDay in clusterDays)
        {
            // Negative cluster ids never match and are skipped before lookup.
            if (clusterDay.LocalId < 0 || !clusters.TryGetValue(clusterDay.LocalId, out ClusterRecord? cluster))
            {
                continue;
            }

            cluster.Size += clusterDay.Size;
        }

        // Re-read targets across the whole epoch; today's unsaved rows are added separately below.
        var persisted = await dbContext.TraceOperations
            .Where(row => row.RunId == epochRunId && row.Target != null)
            .GroupBy(row => new { row.OperationId, row.Target })
            .Select(group => new { group.Key.OperationId, group.Key.Target, Count = group.Count() })
            .ToListAsync(cancellationToken);

        // Maps an operation's database Id to per-target counts, merging saved rows with this day's
        // incoming rows.
        Dictionary<int, Dictionary<string, int>> countsByOperationId = new();
        // Null or empty targets are ignored. This means an operation gets an entry only when it
        // has at least one real target, so the Max and Sum below never see an empty collection.
        void AddCount(int operationId, string? target, int amount)
        {
            if (string.IsNullOrEmpty(target))
            {
                return;
            }

            if (!countsByOperationId.TryGetValue(operationId, out Dictionary<string, int>? counts))
            {
                counts = new Dictionary<string, int>();
                countsByOperationId[operationId] = counts;
            }

            counts[target] = counts.GetValueOrDefault(target) + amount;
        }

        foreach (var row in persisted)
        {
            AddCount(row.OperationId, row.Target, row.Count);
        }

        // Only rows whose operation matched are counted, the same rows that were queued above, so
        // the counts agree with what will be saved.
        foreach (TraceOperationDto traceOperation in traceOperations)
        {
            if (operations.TryGetValue(traceOperation.OperationLocalId, out OperationRecord? operation))
            {
                AddCount(operation.Id, traceOperation.Target, 1);
            }
        }

        // Concentration is the share of the most frequent target. For example, targets {A: 3, B:
        // 1} give 3 / 4 = 0.75. Operations with no targets are absent here and are scored with
        // null.
        Dictionary<int, double?> concentrationByOperationId = countsByOperationId.ToDictionary(
            entry => entry.Key,
            entry => (double?)entry.Value.Values.Max() / entry.Value.Values.Sum());

        // This uses the operation totals already updated from this day's OperationDayDto rows.
        RecomputeAutomationPotential(operations.Values, concentrationByOperationId);

        Dictionary<int, EpisodeProcessRecord> episodeProcesses = await dbContext.EpisodeProcesses
            .Where(episode => episode.RunId == epochRunId)
            .ToDictionaryAsync(episode => episode.LocalId, cancellationToken);

        // Collects, for each episode process, the distinct trace ids seen in this day's
        // occurrences.
        Dictionary<EpisodeProcessRecord, HashSet<string>> traceDaysPerEpisodeProcess = new();
        foreach (EpisodeOccurrenceDto occurrence in episodeOccurrences)
        {
            if (!episodeProcesses.TryGetValue(occurrence.EpisodeProcessLocalId, out EpisodeProcessRecord? episode))
            {
                continue;
            }

            dbContext.EpisodeProcessOccurrences.Add(new EpisodeProcessOccurrence
            {
                RunId = epochRunId,
                EpisodeProcessId = episode.Id,
                TraceId = occurrence.TraceId,
                StartTs = EpochSecondsToUtcRequired(occurrence.StartEpoch),
                EndTs = EpochSecondsToUtcRequired(occurrence.EndEpoch),
            });
            // Each matched occurrence adds one to Support, including repeated occurrences in the
            // same trace.
            episode.Support += 1;

            if (!traceDaysPerEpisodeProcess.TryGetValue(episode, out HashSet<string>? traces))
            {
                traces = new HashSet<string>();
                traceDaysPerEpisodeProcess[episode] = traces;
            }

            traces.Add(occurrence.TraceId);
        }

        foreach ((EpisodeProcessRecord episode, HashSet<string> traces) in traceDaysPerEpisodeProcess)
        {
            // DistinctDays grows by the number of distinct traces this day. Two occurrences in one
            // trace add 1, not 2.
            episode.DistinctDays += traces.Count;
        }

        // Distinct pairs avoid duplicate links when an operation occurs several times in one
        // trace. Pairs whose operation is unknown are dropped.
        dbContext.OperationTraces.AddRange(traceOperations
            .Select(traceOperation => (traceOperation.OperationLocalId, traceOperation.TraceId))
            .Distinct()
            .Where(pair => operations.ContainsKey(pair.OperationLocalId))
            .Select(pair => new OperationTrace { OperationId = operations[pair.OperationLocalId].Id, TraceId = pair.TraceId }));

        // Trace count for the epoch: previously-applied trace-time rows plus the ones added just above.
        int traceCount = await dbContext.TraceTimes.CountAsync(row => row.RunId == epochRunId, cancellationToken) + traceTimes.Count;
        foreach (OperationRecord operation in operations.Values)
        {
            // For example, Support 30 over 120 traces gives 0.25. Math.Max keeps the divisor at
            // least 1 for an epoch with no traces.
            operation.SupportRatio = (double)operation.Support / Math.Max(traceCount, 1);
        }

        // The marker is queued last so it is saved in the same SaveChanges as all the data changes
        // above.
        dbContext.AppliedDays.Add(new RunEpochDay
        {
            EpochRunId = epochRunId,
            Day = day,
            CreatedAt = DateTime.UtcNow,
        });

        await dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Support, repetition and duration are normalized against maxima taken over every operation in
    /// the epoch, not only those touched today, so every score is recomputed. An empty epoch
    /// returns early because Max throws on an empty sequence.
    /// </summary>
    private static void RecomputeAutomationPotential(IEnumerable<OperationRecord> operations, IReadOnlyDictionary<int, double?> concentrationByOperationId)
    {
        List<OperationRecord> all = operations.ToList();
        if (all.Count == 0)
        {
            return;
        }

        int maxSupport = all.Max(operation => operation.Support);
        int maxRepetition = all.Max(operation => operation.RepetitionTotal);
        double maxDuration = all.Max(operation => operation.TotalDurationS);

        foreach (OperationRecord operation in all)
        {
            operation.AutomationPotential = AutomationPotential.Score(
                operation.Length,
                operation.Support,
                operation.RepetitionTotal,
                operation.TotalDurationS,
                maxSupport,
                maxRepetition,
                maxDuration,
                concentrationByOperationId.GetValueOrDefault(operation.Id));
        }
    }

    /// <summary>
    /// Fractional seconds are scaled to milliseconds and truncated, so 1.5 becomes 1500 ms. A null
    /// input stays null.
    /// </summary>
    private static DateTime? EpochSecondsToUtc(double? epochSeconds) =>
        epochSeconds.HasValue ? DateTimeOffset.FromUnixTimeMilliseconds((long)(epochSeconds.Value * 1000)).UtcDateTime : null;

    /// <summary>
    /// Used for occurrence timestamps, where the DTO gives a non-nullable value.
    /// </summary>
    private static DateTime EpochSecondsToUtcRequired(double epochSeconds) =>
        DateTimeOffset.FromUnixTimeMilliseconds((long)(epochSeconds * 1000)).UtcDateTime;
}
