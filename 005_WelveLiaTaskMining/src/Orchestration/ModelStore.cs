using System.Linq;
using Microsoft.EntityFrameworkCore;
using WelveLia.TaskMining.Engine.Model;
using WelveLia.TaskMining.Models;
using WelveLia.TaskMining.Persistence;
using WelveLia.TaskMining.Read;

namespace WelveLia.TaskMining.Orchestration;

/// <summary>
/// The persisted "Task Mining Model": the current signed-off definition stored server-side. The
/// Transition stage writes artifacts here; the Operate read path loads the current one.
/// </summary>
public class ModelStore
{
    private readonly TaskMiningDbContext _context;
    /// <summary>
    /// Null means there is never an explicit selection, so reads always follow the current epoch.
    /// </summary>
    private readonly EpochContext? _epochContext;

    public ModelStore(TaskMiningDbContext context, EpochContext? epochContext = null)
    {
        _context = context;
        _epochContext = epochContext;
    }

    /// <summary>
    /// The current model: the newest epoch (created-at, then the highest id — deterministic even if
    /// two epoch rows share a timestamp).
    /// </summary>
    public async Task<TaskMiningModel?> GetCurrentAsync(CancellationToken cancellationToken) =>
        await _context.Models
            .OrderByDescending(model => model.CreatedAt)
            .ThenByDescending(model => model.Id)
            .FirstOrDefaultAsync(cancellationToken);

    /// <summary>Every epoch, newest first.</summary>
    public async Task<IReadOnlyList<TaskMiningModel>> GetEpochsNewestFirstAsync(CancellationToken cancellationToken) =>
        await _context.Models
            .OrderByDescending(model => model.CreatedAt)
            .ThenByDescending(model => model.Id)
            .ToListAsync(cancellationToken);

    /// <summary>
    /// The epoch the Operate read path is pointed at: the explicit selection's requested epoch when
    /// one is set and known, otherwise the current epoch's run id (<c>null</c> without any epoch).
    /// </summary>
    public async Task<int?> GetSelectedEpochRunIdAsync(CancellationToken cancellationToken)
    {
        var requested = _epochContext?.RequestedEpochRunId;
        // A requested run id the store no longer holds is ignored, as if no selection were set.
        if (requested is not null && await IsKnownEpochAsync(requested.Value, cancellationToken))
        {
            return requested.Value;
        }
        var current = await GetCurrentAsync(cancellationToken);
        return current?.RunId;
    }

    /// <summary>
    /// Whether a run id names an epoch the store actually holds — explicit selections that name an
    /// evicted or unknown epoch fall back to the current epoch rather than a dangling read target.
    /// </summary>
    public Task<bool> IsKnownEpochAsync(int runId, CancellationToken cancellationToken) =>
        _context.Models.AnyAsync(model => model.RunId == runId, cancellationToken);

    /// <summary>Whether the Operate read path is pointed at the current epoch (reads are live).</summary>
    public async Task<bool> IsSelectedEpochCurrentAsync(CancellationToken cancellationToken)
    {
        var current = await GetCurrentAsync(cancellationToken);
        // With no current epoch, or one without a run id, nothing is live, so reads are never
        // reported as current.
        if (current?.RunId is not { } currentRunId)
        {
            return false;
        }
        return await GetSelectedEpochRunIdAsync(cancellationToken) == currentRunId;
    }

    /// <summary>
    /// Guards a configuration write: throws <see cref="EpochReadOnlyException"/> when the Operate
    /// read path is pointed at a non-current epoch (the product rule — configuration is editable
    /// only at the current epoch). No-op without a current epoch.
    /// </summary>
    public async Task EnsureCurrentEpochSelectedAsync(CancellationToken cancellationToken, string? hint = null)
    {
        // Without a current epoch, or with one lacking a run id, every write is allowed.
        // IsSelectedEpochCurrentAsync returns false in the same case.
        if (await GetCurrentAsync(cancellationToken) is not { RunId: { } currentRunId })
        {
            return;
        }
        if (await GetSelectedEpochRunIdAsync(cancellationToken) != currentRunId)
        {
            throw hint is null
                ? new EpochReadOnlyException()
                : new EpochReadOnlyException(hint);
        }
    }

    public async Task SaveEngineArtifactAsync(
        int runId,
        byte[] artifact,
        DateTime nowUtc,
        CancellationToken cancellationToken)
    {
        // Versions are taken from the artifact body, so the metadata never drifts from what the
        // matcher will actually load.
        EngineModel model = ModelFormat.Read(artifact);

        // Add only stages the row, and it reaches the database through SaveChangesAsync below. The
        // cluster and pattern-library versions both repeat the model version.
        var entry = _context.Models.Add(new TaskMiningModel
        {
            Version = model.ModelVersion,
            Artifact = artifact,
            EmbedderModel = model.EmbedderModel,
            EmbedderDimension = model.EmbedderDimension,
            ClusterVersion = model.ModelVersion,
            PatternLibraryVersion = model.ModelVersion,
            RunId = runId,
            CreatedAt = nowUtc,
        });

        try
        {
            await _context.SaveChangesAsync(cancellationToken);
        }
        catch
        {
            // Do not leave a failed write staged in the context.
            entry.State = EntityState.Detached;
            // A bare throw keeps the original exception and its stack trace for the caller.
            throw;
        }
    }

    /// <summary>
    /// Purges epochs: every epoch-scoped record for the runs, then the epoch rows themselves.
    /// </summary>
    public async Task PurgeEpochsAsync(
        IReadOnlyCollection<int> runIds,
        CancellationToken cancellationToken)
    {
        // An empty set issues no delete statements at all.
        if (runIds.Count == 0)
        {
            return;
        }

        // Duplicate run ids are dropped so each IN list names a run only once. The emptiness check
        // above uses the caller's count, and Distinct cannot bring a non-empty set to zero.
        var runIdList = runIds.Distinct().ToList();

        // Links first, while the operations they point at still exist.
        await _context.OperationTraces
            .Where(link => _context.Operations.Any(
                operation => operation.Id == link.OperationId && runIdList.Contains(operation.RunId)))
            .ExecuteDeleteAsync(cancellationToken);
        // Each ExecuteDeleteAsync runs its own statement straight away, outside SaveChanges, and
        // entities already tracked by the context are not updated.
        await _context.TraceOperations
            .Where(row => runIdList.Contains(row.RunId))
            .ExecuteDeleteAsync(cancellationToken);

        await _context.EpisodeProcessOccurrences
            .Where(row => runIdList.Contains(row.RunId))
            .ExecuteDeleteAsync(cancellationToken);
        await _context.EpisodeProcesses
            .Where(row => runIdList.Contains(row.RunId))
            .ExecuteDeleteAsync(cancellationToken);

        await _context.ClusterEventTexts
            .Where(row => runIdList.Contains(row.RunId))
            .ExecuteDeleteAsync(cancellationToken);
        await _context.Clusters
            .Where(row => runIdList.Contains(row.RunId))
            .ExecuteDeleteAsync(cancellationToken);

        // Operations are deleted after OperationTraces, whose filter joins through Operations and
        // would match nothing once these rows are gone.
        await _context.Operations
            .Where(row => runIdList.Contains(row.RunId))
            .ExecuteDeleteAsync(cancellationToken);

        await _context.TraceTimes
            .Where(row => runIdList.Contains(row.RunId))
            .ExecuteDeleteAsync(cancellationToken);

        // The dependent caches are reclaimed explicitly before the epoch rows.
        await _context.AppliedDays.Where(row => runIdList.Contains(row.EpochRunId))
            .ExecuteDeleteAsync(cancellationToken);
        await _context.HashCache.Where(row => runIdList.Contains(row.RunId))
            .ExecuteDeleteAsync(cancellationToken);
        await _context.ClusterNameCurations.Where(row => runIdList.Contains(row.EpochRunId))
            .ExecuteDeleteAsync(cancellationToken);

        // Epoch rows go last, so IsKnownEpochAsync keeps reporting a run as known until its
        // dependent records are removed.
        await _context.Models
            .Where(model => runIdList.Contains(model.RunId))
            .ExecuteDeleteAsync(cancellationToken);
    }

    /// <summary>
    /// Applies epoch retention: evicts everything but the newest <paramref name="keepCount"/>
    /// epochs (created-at, then id, descending). Returns the evicted run ids.
    /// </summary>
    public async Task<IReadOnlyList<int>> ApplyRetentionAsync(int keepCount, CancellationToken cancellationToken)
    {
        var epochs = await GetEpochsNewestFirstAsync(cancellationToken);
        // Run ids are passed in the newest-first order given by GetEpochsNewestFirstAsync.
        IReadOnlyList<int> evicted = EpochRetention.SelectEpochsToEvict(
            epochs.Select(model => model.RunId).ToList(),
            keepCount);

        // When nothing is evicted, the purge returns without touching the database.
        await PurgeEpochsAsync(evicted, cancellationToken);
        return evicted;
    }
}
