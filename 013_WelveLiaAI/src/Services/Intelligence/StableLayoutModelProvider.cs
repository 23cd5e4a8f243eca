/*
 * Supplies the global layout model for one business process and object type, and keeps it in
 * memory for 30 minutes. For the object type "Case", it first tries the newest persisted snapshot
 * from the discovery pipeline runs and accepts it only at schema version 1. In every other case it
 * rebuilds traces from the OCEL event store over a fixed wide window and hands them to the layout
 * service. Only non-empty models are cached, so a null or empty result is loaded again on the next
 * call.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.Graph;
using WelveLia.Mining.Abstractions;
using WelveLia.Mining.Models;
using WelveLia.Mining.Models.StableLayout;

namespace WelveLia.AI.Services.Intelligence;

public sealed class StableLayoutModelProvider : IStableLayoutModelProvider
{
    private readonly AiDbContext dbContext;
    private readonly IOcelEventStore ocelStore;
    private readonly IStableLayoutService stableLayoutService;
    private readonly IMemoryCache memoryCache;
    private readonly ILogger<StableLayoutModelProvider> logger;

    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(30);
    /// <summary>
    /// This cap on the number of events read is passed straight to the trace builder.
    /// </summary>
    private const int MaxEvents = 5_000_000;
    /// <summary>
    /// These fixed outer bounds serve as the trace window, so no caller-supplied period narrows the
    /// data the layout is built from.
    /// </summary>
    private static readonly DateTime FullRangeFromUtc = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly DateTime FullRangeToUtc = new(2100, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public StableLayoutModelProvider(
        AiDbContext dbContext,
        IOcelEventStore ocelStore,
        IStableLayoutService stableLayoutService,
        IMemoryCache memoryCache,
        ILogger<StableLayoutModelProvider> logger)
    {
        this.dbContext = dbContext;
        this.ocelStore = ocelStore;
        this.stableLayoutService = stableLayoutService;
        this.memoryCache = memoryCache;
        this.logger = logger;
    }

    public async Task<GlobalLayoutModel?> GetAsync(Guid businessProcessId, string objectType, CancellationToken cancellationToken)
    {
        // The key holds both the process id and the object type, so each object type of a process
        // gets its own cache entry.
        var cacheKey = $"stable-layout:{businessProcessId}:{objectType}";
        if (memoryCache.TryGetValue(cacheKey, out GlobalLayoutModel? cached) && cached is not null)
        {
            return cached;
        }

        var model = await LoadAsync(businessProcessId, objectType, cancellationToken).ConfigureAwait(false);
        // A null model, or one with no ranked activities, is not cached; later calls keep retrying
        // the load instead of serving an empty layout for the whole TTL.
        if (model is not null && model.RankByActivity.Count > 0)
        {
            memoryCache.Set(cacheKey, model, CacheTtl);
        }

        return model;
    }

    private async Task<GlobalLayoutModel?> LoadAsync(
        Guid businessProcessId,
        string objectType,
        CancellationToken cancellationToken)
    {
        // The match is ordinal and case-sensitive, so only exactly "Case" reads persisted
        // snapshots; other object types are always rebuilt from events.
        if (string.Equals(objectType, "Case", StringComparison.Ordinal))
        {
            var persisted = await TryReadPersistedAsync(businessProcessId, cancellationToken).ConfigureAwait(false);
            if (persisted is not null)
            {
                return persisted;
            }
        }

        var traces = await WindowTraceBuilder.BuildAsync(
            ocelStore,
            businessProcessId,
            FullRangeFromUtc,
            FullRangeToUtc,
            objectType,
            MaxEvents,
            PeriodScopeMode.Observed,
            cancellationToken,
            includeAttributes: false).ConfigureAwait(false);
        // With no traces there is nothing to lay out, and returning null here keeps GetAsync from
        // caching anything.
        if (traces.Count == 0)
        {
            return null;
        }

        return stableLayoutService.BuildModel(traces);
    }

    private async Task<GlobalLayoutModel?> TryReadPersistedAsync(Guid businessProcessId, CancellationToken cancellationToken)
    {
        // Picks the snapshot JSON of the most recently started run of this process that has one,
        // as a read-only query without change tracking.
        var json = await dbContext.DiscoveryPipelineRuns
            .AsNoTracking()
            .Where(run => run.BusinessProcessId == businessProcessId && run.StableLayoutModelJson != null)
            .OrderByDescending(run => run.StartedAt)
            .Select(run => run.StableLayoutModelJson)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        if (json is null)
        {
            return null;
        }

        try
        {
            var parsed = System.Text.Json.JsonSerializer.Deserialize<GlobalLayoutModel>(json);
            // A snapshot with any other Version, or JSON that deserializes to null, is logged and
            // skipped, so the model is recomputed from events.
            if (parsed is not null && parsed.Version == 1)
            {
                return parsed;
            }

            logger.LogInformation(
                "Снимок модели раскладки BP {BusinessProcessId} устаревшей схемы ({Version}) — пересчёт",
                businessProcessId,
                parsed?.Version);
        }
        catch (System.Text.Json.JsonException exception)
        {
            // Malformed JSON does not fail the request; it is logged as a warning and handled like
            // a missing snapshot.
            logger.LogWarning(exception, "Не удалось прочитать снимок модели раскладки BP {BusinessProcessId} — пересчёт", businessProcessId);
        }

        return null;
    }
}
