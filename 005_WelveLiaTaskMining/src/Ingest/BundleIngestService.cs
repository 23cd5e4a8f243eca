/*
 * Replaces everything stored for one run with the contents of a parsed bundle. Existing child rows
 * for the run are bulk-deleted first. Clusters, event texts, operations, episode processes, themes
 * and trace times are then staged and saved together so the database assigns their keys.
 * Dictionaries keyed by each bundle-local id keep the saved row objects, so a second pass can
 * attach trace links and occurrence rows through the generated Id values and save again. The
 * second batch depends on the first save having run, so the two phases cannot be merged or
 * reordered.
 */
using WelveLia.TaskMining.Ingest.Dtos;
using WelveLia.TaskMining.Persistence;
using WelveLia.TaskMining.Models;
using Newtonsoft.Json;
using Microsoft.EntityFrameworkCore;

namespace WelveLia.TaskMining.Ingest;

public class BundleIngestService
{
    private readonly TaskMiningDbContext _context;

    public BundleIngestService(TaskMiningDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Ingesting the same runId again replaces the earlier data rather than adding to it, because
    /// the delete runs first. Any null collection on the bundle makes its foreach throw before
    /// anything is saved.
    /// </summary>
    public async Task IngestAsync(int runId, ParsedBundle bundle, CancellationToken cancellationToken)
    {
        await DeleteRunChildrenAsync(runId, cancellationToken);

        foreach (var c in bundle.Clusters)
        {
            _context.Clusters.Add(new ClusterRecord
            {
                RunId = runId,
                LocalId = c.LocalId,
                Size = c.Size,
                UniqueSize = c.UniqueSize,
                SampleEventTexts = c.SampleEventTexts,
                LlmName = c.LlmName,
                IsMute = c.IsMute,
            });
        }

        // Event texts point at their cluster by bundle-local id, not by database key, so they can
        // be staged before the first save.
        foreach (var group in bundle.ClusterEventGroups)
        {
            foreach (var t in group.Texts)
            {
                _context.ClusterEventTexts.Add(new ClusterEventTextRecord
                {
                    RunId = runId,
                    ClusterLocalId = group.ClusterLocalId,
                    Text = t.Text,
                    Count = t.Count,
                });
            }
        }

        // When two operations share a LocalId, both rows are added but the dictionary keeps only
        // the later one. Every link and occurrence for that id then points at that later row.
        var operationsByLocalId = new Dictionary<int, OperationRecord>();
        foreach (var op in bundle.Operations)
        {
            // Variant sequences are stored as JSON text, and a null list stays a null column
            // instead of the string "null".
            var row = new OperationRecord
            {
                RunId = runId,
                LocalId = op.LocalId,
                Department = op.Department,
                Support = op.Support,
                SupportRatio = op.SupportRatio,
                Length = op.Length,
                Sequence = op.Sequence,
                LlmName = op.LlmName,
                LlmSummary = op.LlmSummary,
                Variants = op.Variants,
                VariantSequencesJson = op.VariantSequences == null ? null : JsonConvert.SerializeObject(op.VariantSequences),
                RepetitionMax = op.RepetitionMax,
                RepetitionTotal = op.RepetitionTotal,
                AvgDurationS = op.AvgDurationS,
                TotalDurationS = op.TotalDurationS,
                OccurrenceCount = op.OccurrenceCount,
                AutomationPotential = op.AutomationPotential,
            };
            _context.Operations.Add(row);
            operationsByLocalId[op.LocalId] = row;
        }

        var episodesByLocalId = new Dictionary<int, EpisodeProcessRecord>();
        foreach (var ep in bundle.EpisodeProcesses)
        {
            // ThemeLocalId is copied as the bundle-local number and is not resolved to a theme
            // row's database key.
            var row = new EpisodeProcessRecord
            {
                RunId = runId,
                LocalId = ep.LocalId,
                LlmName = ep.LlmName,
                Support = ep.Support,
                DistinctDays = ep.DistinctDays,
                Coherence = ep.Coherence,
                AvgLen = ep.AvgLen,
                CoreSize = ep.CoreSize,
                Flow = ep.Flow,
                ObjectType = ep.ObjectType,
                AutomationPotential = ep.AutomationPotential,
                ExamplesJson = ep.Examples == null ? null : JsonConvert.SerializeObject(ep.Examples),
                VariantSequencesJson = ep.VariantSequences == null ? null : JsonConvert.SerializeObject(ep.VariantSequences),
                ThemeLocalId = ep.ThemeLocalId,
            };
            _context.EpisodeProcesses.Add(row);
            episodesByLocalId[ep.LocalId] = row;
        }

        var themesByLocalId = new Dictionary<int, ProcessThemeRecord>();
        foreach (var th in bundle.ProcessThemes)
        {
            var row = new ProcessThemeRecord
            {
                RunId = runId,
                LocalId = th.LocalId,
                LlmName = th.LlmName,
                Support = th.Support,
                DistinctDays = th.DistinctDays,
                Coherence = th.Coherence,
                ObjectType = th.ObjectType,
                TotalDurationS = th.TotalDurationS,
                AutomationPotential = th.AutomationPotential,
                TopOperations = th.TopOperations,
            };
            _context.ProcessThemes.Add(row);
            themesByLocalId[th.LocalId] = row;
        }

        // A trace date that DateOnly cannot parse is stored as null instead of failing the ingest.
        // Missing first or last epochs also become null.
        foreach (var day in bundle.TraceTimes)
        {
            _context.TraceTimes.Add(new TraceTimeRecord
            {
                RunId = runId,
                TraceId = day.TraceId,
                RoutineSeconds = day.RoutineSeconds,
                ActiveSeconds = day.ActiveSeconds,
                TraceDate = ParseDate(day.TraceDate),
                FirstEventTs = EpochToUtc(day.FirstEpoch),
                LastEventTs = EpochToUtc(day.LastEpoch),
            });
        }

        // This save fills in the Id of every staged row object held in the dictionaries; every
        // later loop reads row.Id, so it must come before them.
        await _context.SaveChangesAsync(cancellationToken);

        foreach (var op in bundle.Operations)
        {
            if (!operationsByLocalId.TryGetValue(op.LocalId, out var row))
                continue;
            // Distinct drops repeated trace ids, so an operation listing trace 7 twice gets one
            // link row for it.
            foreach (var traceId in op.TraceIds.Distinct())
            {
                _context.OperationTraces.Add(new OperationTrace
                {
                    OperationId = row.Id,
                    TraceId = traceId,
                });
            }
        }

        // An occurrence whose operation local id is not in the bundle is skipped silently. Empty
        // App or Target strings are stored as null, so empty and missing read the same.
        foreach (var occ in bundle.TraceOperations)
        {
            if (!operationsByLocalId.TryGetValue(occ.OperationLocalId, out var row))
                continue;
            _context.TraceOperations.Add(new TraceOperationRecord
            {
                RunId = runId,
                TraceId = occ.TraceId,
                OperationId = row.Id,
                OccurrenceIndex = occ.OccurrenceIndex,
                StartTs = EpochToUtcRequired(occ.StartEpoch),
                EndTs = EpochToUtcRequired(occ.EndEpoch),
                DurationS = occ.DurationS,
                App = string.IsNullOrEmpty(occ.App) ? null : occ.App,
                Target = string.IsNullOrEmpty(occ.Target) ? null : occ.Target,
            });
        }

        // Episode occurrences follow the same rule: unknown episode local ids are skipped, and
        // start and end epochs must be present.
        foreach (var occ in bundle.EpisodeOccurrences)
        {
            if (!episodesByLocalId.TryGetValue(occ.EpisodeProcessLocalId, out var row))
                continue;
            _context.EpisodeProcessOccurrences.Add(new EpisodeProcessOccurrence
            {
                RunId = runId,
                EpisodeProcessId = row.Id,
                TraceId = occ.TraceId,
                StartTs = EpochToUtcRequired(occ.StartEpoch),
                EndTs = EpochToUtcRequired(occ.EndEpoch),
            });
        }

        foreach (var occ in bundle.ThemeOccurrences)
        {
            if (!themesByLocalId.TryGetValue(occ.ThemeLocalId, out var row))
                continue;
            _context.ProcessThemeOccurrences.Add(new ProcessThemeOccurrence
            {
                RunId = runId,
                ProcessThemeId = row.Id,
                TraceId = occ.TraceId,
                StartTs = EpochToUtcRequired(occ.StartEpoch),
                EndTs = EpochToUtcRequired(occ.EndEpoch),
            });
        }

        // This save writes the links and occurrences staged after the first save.
        await _context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Each ExecuteDeleteAsync runs straight against the database as its own statement and does not
    /// go through the change tracker. Occurrence and link tables are cleared before the rows they
    /// reference.
    /// </summary>
    private async Task DeleteRunChildrenAsync(int runId, CancellationToken cancellationToken)
    {
        // Operation links are found through their operation's RunId. This step must run before the
        // run's operations are deleted, or the subquery would match nothing and the links would
        // stay behind.
        await _context.OperationTraces
            .Where(link => _context.Operations.Any(operation =>
                operation.Id == link.OperationId && operation.RunId == runId))
            .ExecuteDeleteAsync(cancellationToken);
        await _context.TraceOperations.Where(row => row.RunId == runId).ExecuteDeleteAsync(cancellationToken);
        await _context.EpisodeProcessOccurrences.Where(row => row.RunId == runId).ExecuteDeleteAsync(cancellationToken);
        await _context.ProcessThemeOccurrences.Where(row => row.RunId == runId).ExecuteDeleteAsync(cancellationToken);
        await _context.ProcessThemes.Where(row => row.RunId == runId).ExecuteDeleteAsync(cancellationToken);
        await _context.ClusterEventTexts.Where(row => row.RunId == runId).ExecuteDeleteAsync(cancellationToken);
        await _context.Clusters.Where(row => row.RunId == runId).ExecuteDeleteAsync(cancellationToken);
        await _context.Operations.Where(row => row.RunId == runId).ExecuteDeleteAsync(cancellationToken);
        await _context.EpisodeProcesses.Where(row => row.RunId == runId).ExecuteDeleteAsync(cancellationToken);
        await _context.TraceTimes.Where(row => row.RunId == runId).ExecuteDeleteAsync(cancellationToken);
    }

    /// <summary>
    /// A null or unrecognised string yields null. Parsing follows the current culture's date
    /// formats because no culture is passed.
    /// </summary>
    private static DateOnly? ParseDate(string value)
    {
        return DateOnly.TryParse(value, out var date) ? date : null;
    }

    /// <summary>
    /// A null epoch stays null, and any other value goes through the required conversion.
    /// </summary>
    private static DateTime? EpochToUtc(double? epochSeconds)
    {
        if (epochSeconds == null)
            return null;
        return EpochToUtcRequired(epochSeconds.Value);
    }

    /// <summary>
    /// Seconds are scaled to milliseconds and truncated toward zero by the long cast, so anything
    /// below a millisecond is lost. For example, 12.3456 becomes 12345.6 and then 12345 ms. A value
    /// outside the range DateTimeOffset supports makes FromUnixTimeMilliseconds throw.
    /// </summary>
    private static DateTime EpochToUtcRequired(double epochSeconds)
    {
        return DateTimeOffset.FromUnixTimeMilliseconds((long)(epochSeconds * 1000)).UtcDateTime;
    }
}
