/*
 * Builds the epoch list for display. Models from ModelStore are reduced to one per run id, keeping
 * the store's order, and the first remaining run is marked as current. Three database queries use
 * that set of run ids to load each run's period, its operation count and its episode process
 * count. Each result is turned into a dictionary, and the lookups fill one EpochListItemDto per
 * run.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.TaskMining.Read.Dtos;
using WelveLia.TaskMining.Orchestration;
using WelveLia.TaskMining.Persistence;

namespace WelveLia.TaskMining.Read;

public class EpochReadService
{
    private readonly TaskMiningDbContext _context;
    private readonly ModelStore _modelStore;

    public EpochReadService(TaskMiningDbContext context, ModelStore modelStore)
    {
        _context = context;
        _modelStore = modelStore;
    }

    public async Task<IReadOnlyList<EpochListItemDto>> GetListAsync(CancellationToken cancellationToken)
    {
        // Enumerable.GroupBy yields groups in order of first appearance, so First keeps the
        // earliest-listed model for each run and the list order follows the store.
        var epochs = (await _modelStore.GetEpochsNewestFirstAsync(cancellationToken))
            .GroupBy(model => model.RunId)
            .Select(group => group.First())
            .ToList();

        // With no models, the method returns before any database query runs.
        if (epochs.Count == 0)
            return [];

        var currentRunId = epochs[0].RunId;
        var runIds = epochs.Select(model => model.RunId).ToList();
        // A run id with no matching run row gets a null period from GetValueOrDefault, and that
        // null is passed on to TryParsePeriod.
        var periodByRunId = (await _context.Runs
                .Where(run => runIds.Contains(run.Id))
                .Select(run => new { run.Id, run.Period })
                .ToListAsync(cancellationToken))
            .ToDictionary(run => run.Id, run => run.Period);

        // Counts are grouped in the database; a run with no rows has no dictionary entry and reads
        // as zero.
        var operationCountByRunId = (await _context.Operations
                .Where(operation => runIds.Contains(operation.RunId))
                .GroupBy(operation => operation.RunId)
                .Select(group => new { RunId = group.Key, Count = group.Count() })
                .ToListAsync(cancellationToken))
            .ToDictionary(row => row.RunId, row => row.Count);

        var processCountByRunId = (await _context.EpisodeProcesses
                .Where(process => runIds.Contains(process.RunId))
                .GroupBy(process => process.RunId)
                .Select(group => new { RunId = group.Key, Count = group.Count() })
                .ToListAsync(cancellationToken))
            .ToDictionary(row => row.RunId, row => row.Count);

        return epochs.Select(model =>
        {
            var (periodFrom, periodTo) = ShowcaseReadService.TryParsePeriod(periodByRunId.GetValueOrDefault(model.RunId));
            return new EpochListItemDto(
                model.RunId,
                ModelVersionDisplay.FromStored(model.Version),
                periodFrom,
                periodTo,
                model.CreatedAt,
                model.RunId == currentRunId,
                operationCountByRunId.GetValueOrDefault(model.RunId),
                processCountByRunId.GetValueOrDefault(model.RunId));
        }).ToList();
    }
}

internal static class ModelVersionDisplay
{
    /// <summary>
    /// For example, "csharp-1" gives "1.0", "" or "  " gives null, and "2.3" is returned unchanged.
    /// </summary>
    public static string? FromStored(string? version) =>
        version is "csharp-1" ? "1.0" : string.IsNullOrWhiteSpace(version) ? null : version;
}
