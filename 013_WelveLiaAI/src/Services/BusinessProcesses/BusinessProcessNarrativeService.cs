/*
 * Builds a short natural-language status summary of one business process over the last windowDays
 * days and caches it in memory per process and window. GetOrGenerateAsync checks the cache first;
 * on a miss, CollectSnapshotAsync reads run, alert, directive and drift figures from the database
 * and optionally compares the process's reference period with the current analysis scope through
 * dfgCompareService. The snapshot is turned into a prompt for the chat client, and a template
 * sentence built from the same snapshot replaces the model's answer when it fails or comes back
 * blank. Cached entries expire after five minutes, or earlier when InvalidateCache cancels the
 * per-process token source that BuildEntryOptions attaches to each entry.
 */
using WelveLia.AI.Models.BusinessProcesses;
using WelveLia.AI.Models.Discovery;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Intelligence;
using WelveLia.Mining.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using System.Text;

namespace WelveLia.AI.Services.BusinessProcesses;

public sealed class BusinessProcessNarrativeService
{
    /// <summary>
    /// Absolute lifetime of each cached narrative, counted from when it is stored.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Upper bound passed as MaxOutputTokens, which keeps the model's answer to a few sentences.
    /// </summary>
    private const int MaxTokens = 220;

    private readonly AiDbContext dbContext;
    private readonly IChatClient chatClient;
    private readonly IMemoryCache memoryCache;
    private readonly IDfgCompareService dfgCompareService;
    private readonly IAnalysisScopeResolver analysisScopeResolver;
    private readonly ILogger<BusinessProcessNarrativeService> logger;

    public BusinessProcessNarrativeService(
        AiDbContext dbContext,
        IChatClient chatClient,
        IMemoryCache memoryCache,
        IDfgCompareService dfgCompareService,
        IAnalysisScopeResolver analysisScopeResolver,
        ILogger<BusinessProcessNarrativeService> logger)
    {
        this.dbContext = dbContext;
        this.chatClient = chatClient;
        this.memoryCache = memoryCache;
        this.dfgCompareService = dfgCompareService;
        this.analysisScopeResolver = analysisScopeResolver;
        this.logger = logger;
    }

    public async Task<BusinessProcessNarrativeResult> GetOrGenerateAsync(
        Guid businessProcessId,
        int windowDays,
        CancellationToken cancellationToken)
    {
        // Accepts 1 through 3650 inclusive; 0, negative values and anything above 3650 throw
        // before the cache or database is touched.
        if (windowDays is <= 0 or > 3650)
            throw new ArgumentOutOfRangeException(nameof(windowDays), "windowDays ∈ (0, 3650]");

        var cacheKey = BuildCacheKey(businessProcessId, windowDays);
        // The cached instance keeps FromCache = false; callers get a record copy with the flag
        // set, so the stored entry is never altered.
        if (memoryCache.TryGetValue(cacheKey, out BusinessProcessNarrativeResult? hit) && hit is not null)
            return hit with { FromCache = true };

        var snapshot = await CollectSnapshotAsync(businessProcessId, windowDays, cancellationToken);
        // A missing process is not cached, so a process created later is picked up on the next
        // call.
        if (snapshot is null)
            return new BusinessProcessNarrativeResult(businessProcessId, windowDays, "Процесс не найден или архивирован.", DateTime.UtcNow, false);

        // The no-data text is cached like a real narrative, so repeated calls within the TTL skip
        // the database queries.
        if (snapshot.HasNoData)
        {
            var empty = new BusinessProcessNarrativeResult(businessProcessId, windowDays,
                $"За последние {windowDays} дн. по процессу «{snapshot.ProcessName}» нет данных для анализа.",
                DateTime.UtcNow, false);
            memoryCache.Set(cacheKey, empty, BuildEntryOptions(businessProcessId));
            return empty;
        }

        var narrative = await GenerateAsync(snapshot, cancellationToken);
        var result = new BusinessProcessNarrativeResult(businessProcessId, windowDays, narrative, DateTime.UtcNow, false);
        // A fallback narrative produced by GenerateAsync is cached the same way, so a model
        // failure is not retried until the entry expires or is invalidated.
        memoryCache.Set(cacheKey, result, BuildEntryOptions(businessProcessId));
        return result;
    }

    /// <summary>
    /// Cancelling the shared source expires every cached window of this process at once, e.g. both
    /// the 7-day and 30-day entries. Removing the tag afterwards makes the next BuildEntryOptions
    /// call create a new, uncancelled source instead of reusing the disposed one.
    /// </summary>
    public void InvalidateCache(Guid businessProcessId)
    {
        if (memoryCache.TryGetValue(CacheTagKey(businessProcessId), out CancellationTokenSource? cts) && cts is not null)
        {
            cts.Cancel();
            cts.Dispose();
            memoryCache.Remove(CacheTagKey(businessProcessId));
        }
    }

    private async Task<NarrativeSnapshot?> CollectSnapshotAsync(Guid businessProcessId, int windowDays, CancellationToken cancellationToken)
    {
        var bp = await dbContext.BusinessProcesses
            .AsNoTracking()
            .Where(bp => bp.Id == businessProcessId)
            .Select(bp => new
            {
                bp.Name,
                bp.Observability,
                bp.ReferencePeriodName,
                bp.ReferencePeriodFromUtc,
                bp.ReferencePeriodToUtc
            })
            .FirstOrDefaultAsync(cancellationToken);
        if (bp is null) return null;

        // All time-bounded queries below share this single cutoff, e.g. windowDays = 30 looks back
        // exactly 30 days from the moment of the call.
        var from = DateTime.UtcNow.AddDays(-windowDays);
        var totalRuns = await dbContext.DiscoveryPipelineRuns
            .CountAsync(run => run.BusinessProcessId == businessProcessId && run.StartedAt >= from, cancellationToken);
        var failedRuns = await dbContext.DiscoveryPipelineRuns
            .CountAsync(run => run.BusinessProcessId == businessProcessId && run.StartedAt >= from && run.Status == "Failed", cancellationToken);

        // Only the five newest alerts are loaded as headlines, while the unacknowledged count
        // below covers every alert in the window.
        var alerts = await dbContext.ComparisonRuleAlerts
            .Where(alert => alert.BusinessProcessId == businessProcessId && alert.TriggeredAt >= from)
            .OrderByDescending(alert => alert.TriggeredAt)
            .Take(5)
            .Select(alert => new AlertHeadline(alert.Severity, alert.Title))
            .ToListAsync(cancellationToken);

        var unacknowledgedAlertsCount = await dbContext.ComparisonRuleAlerts
            .CountAsync(alert => alert.BusinessProcessId == businessProcessId && alert.TriggeredAt >= from && !alert.Acknowledged, cancellationToken);

        // Counts directives in Proposed status with no time filter, unlike the other figures; the
        // prompt presents this number as active directives.
        var pendingDirectives = await dbContext.PigDirectives
            .CountAsync(directive => directive.BusinessProcessId == businessProcessId
                && (int)directive.Status == (int)DirectiveStatus.Proposed, cancellationToken);

        // Takes only the newest drift report in the window; null when none exists, in which case
        // the drift line is left out of the prompt and fallback.
        var latestDrift = await dbContext.PigDriftReports
            .AsNoTracking()
            .Where(report => report.BusinessProcessId == businessProcessId && report.CreatedAt >= from)
            .OrderByDescending(report => report.CreatedAt)
            .Select(report => new DriftSnapshot(report.StructuralDriftScore, report.PerformanceDriftScore))
            .FirstOrDefaultAsync(cancellationToken);

        // Step 2: сравнение с эталонным периодом (read-only, эталон ≠ «состояние сегодня»).
        var dataScope = await analysisScopeResolver.ResolveAsync(businessProcessId, null, null, cancellationToken);
        // A null result here only drops the reference line from the text; it does not count toward
        // HasNoData.
        var referenceShift = await TryCollectReferenceShiftAsync(
            businessProcessId,
            bp.ReferencePeriodName,
            bp.ReferencePeriodFromUtc,
            bp.ReferencePeriodToUtc,
            dataScope,
            cancellationToken);

        return new NarrativeSnapshot(
            bp.Name,
            bp.Observability,
            windowDays,
            totalRuns,
            failedRuns,
            alerts,
            unacknowledgedAlertsCount,
            pendingDirectives,
            latestDrift,
            referenceShift);
    }

    /// <summary>
    /// Логически неделимый фрагмент краткой справки процесса: эталон + небольшое сравнение
    /// (read-only, не пишется обратно в эталон).
    /// Best-effort: любая ошибка → null, нарратив строим без факта.
    /// </summary>
    private async Task<ReferenceShiftSnapshot?> TryCollectReferenceShiftAsync(
        Guid businessProcessId,
        string? referenceName,
        DateTime? referenceFromUtc,
        DateTime? referenceToUtc,
        AnalysisScope dataScope,
        CancellationToken cancellationToken)
    {
        // All three reference-period fields must be set; any one missing means no comparison is
        // attempted.
        if (referenceName is null || referenceFromUtc is null || referenceToUtc is null)
            return null;
        if (!dataScope.HasWindow)
            return null;

        try
        {
            // The reference period is the baseline and the resolved scope window is the candidate;
            // the null-forgiving operators rely on HasWindow meaning both From and To are set.
            var compareResult = await dfgCompareService.CompareAsync(
                businessProcessId,
                referenceFromUtc.Value,
                referenceToUtc.Value,
                dataScope.From!.Value,
                dataScope.To!.Value,
                "Case",
                5_000_000,
                cancellationToken);

            // With no cases on either side there is nothing to report, so the fact is omitted
            // rather than shown as 0→0.
            if (compareResult.BaselineCaseCount == 0 && compareResult.CandidateCaseCount == 0)
                return null;

            // Picks the changed, non-start, non-end activity with the largest absolute median
            // change; a zero baseline median is excluded. For example, nodes at +8% and −15% yield
            // the −15% node.
            var topShift = compareResult.Diff.Nodes
                .Where(node =>
                    node.Status == DfgDiffStatus.Changed
                    && !node.IsStart
                    && !node.IsEnd
                    && node.BaselineMedianDuration > TimeSpan.Zero)
                .OrderByDescending(node => Math.Abs(node.MedianDeltaPercent))
                .FirstOrDefault();

            return new ReferenceShiftSnapshot(
                referenceName,
                AddedEdges: compareResult.Diff.Edges.Count(edge => edge.Status == DfgDiffStatus.Added),
                RemovedEdges: compareResult.Diff.Edges.Count(edge => edge.Status == DfgDiffStatus.Removed),
                BaselineCases: compareResult.BaselineCaseCount,
                CandidateCases: compareResult.CandidateCaseCount,
                TopShiftActivity: topShift?.ActivityName,
                TopShiftPercent: topShift?.MedianDeltaPercent ?? 0);
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception,
                "BusinessProcessNarrativeService: сравнение с эталоном недоступно для BP={BusinessProcessId} — факт опущен",
                businessProcessId);
            return null;
        }
    }

    /// <summary>
    /// Any exception from the chat client, as well as an empty or whitespace reply, yields
    /// FallbackNarrative, so this method always returns some text.
    /// </summary>
    private async Task<string> GenerateAsync(NarrativeSnapshot snapshot, CancellationToken cancellationToken)
    {
        var prompt = BuildPrompt(snapshot);
        try
        {
            // The system message fixes the language, length and plain-text form of the answer; the
            // user message carries only the facts assembled by BuildPrompt.
            var response = await chatClient.GetResponseAsync(new List<ChatMessage>
            {
                new(ChatRole.System,
                    "Ты — аналитик процессов. Сгенерируй короткий нарратив про состояние процесса за указанное окно. " +
                    "3–5 предложений, без воды, без markdown, конкретно: что произошло, что требует внимания. На русском."),
                new(ChatRole.User, prompt)
            }, new ChatOptions { MaxOutputTokens = MaxTokens }, cancellationToken);

            var text = response.Text?.Trim();
            return string.IsNullOrWhiteSpace(text) ? FallbackNarrative(snapshot) : text;
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "BusinessProcessNarrativeService: LLM-сбой для BP={BusinessProcessId} — fallback нарратив", snapshot.ProcessName);
            return FallbackNarrative(snapshot);
        }
    }

    private static string BuildPrompt(NarrativeSnapshot snapshot)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"Процесс: {snapshot.ProcessName}");
        builder.AppendLine($"Режим наблюдения: {snapshot.Observability}");
        builder.AppendLine($"Окно: последние {snapshot.WindowDays} дн.");
        builder.AppendLine($"Прогонов: {snapshot.TotalRuns} (из них упало: {snapshot.FailedRuns}).");
        builder.AppendLine($"Алертов: {snapshot.Alerts.Count}; непросмотренных: {snapshot.UnacknowledgedAlertsCount}.");
        builder.AppendLine($"Активных директив: {snapshot.ActiveDirectivesCount}.");
        // Drift scores are printed with two decimals, e.g. 0.456 becomes 0.46.
        if (snapshot.LatestDrift is not null)
            builder.AppendLine($"Drift: structural={snapshot.LatestDrift.Structural:F2}, performance={snapshot.LatestDrift.Performance:F2}.");
        if (snapshot.ReferenceShift is not null)
        {
            // Shows case counts as baseline→candidate and added/removed transitions, e.g. 120→95
            // with +3/−1.
            builder.AppendLine($"Относительно эталона «{snapshot.ReferenceShift.Name}»: кейсов {snapshot.ReferenceShift.BaselineCases}→{snapshot.ReferenceShift.CandidateCases}; " +
                $"переходы +{snapshot.ReferenceShift.AddedEdges}/−{snapshot.ReferenceShift.RemovedEdges}.");
            // Shifts under 5% in either direction are left out as noise.
            if (snapshot.ReferenceShift.TopShiftActivity is not null && Math.Abs(snapshot.ReferenceShift.TopShiftPercent) >= 5)
                builder.AppendLine($"Наибольший сдвиг медианы к эталону: «{snapshot.ReferenceShift.TopShiftActivity}» {snapshot.ReferenceShift.TopShiftPercent:+0;−0}%.");
        }
        // The heading appears only when at least one headline exists, and at most five lines
        // follow it.
        if (snapshot.Alerts.Count > 0)
        {
            builder.AppendLine("Последние алерты:");
            foreach (var alert in snapshot.Alerts)
                builder.AppendLine($"  - [{alert.Severity}] {alert.Title}");
        }
        return builder.ToString();
    }

    /// <summary>
    /// Uses the same snapshot figures as the prompt, but without failed runs, alert titles or the
    /// top-shift activity.
    /// </summary>
    private static string FallbackNarrative(NarrativeSnapshot snapshot)
    {
        var drift = snapshot.LatestDrift is null ? string.Empty : $" Drift: structural={snapshot.LatestDrift.Structural:F2}, performance={snapshot.LatestDrift.Performance:F2}.";
        var shift = snapshot.ReferenceShift is null
            ? string.Empty
            : $" Относительно эталона «{snapshot.ReferenceShift.Name}»: переходы +{snapshot.ReferenceShift.AddedEdges}/−{snapshot.ReferenceShift.RemovedEdges}.";
        return $"Процесс «{snapshot.ProcessName}» в режиме {snapshot.Observability}: {snapshot.TotalRuns} прогонов за {snapshot.WindowDays} дн., {snapshot.UnacknowledgedAlertsCount} непросмотренных алертов, {snapshot.ActiveDirectivesCount} активных директив.{drift}{shift}";
    }

    /// <summary>
    /// One key per process and window, e.g. windowDays = 30 gives "bp-narrative:" plus the id as 32
    /// hex digits, then ":30".
    /// </summary>
    private static string BuildCacheKey(Guid businessProcessId, int windowDays)
        => $"bp-narrative:{businessProcessId:N}:{windowDays}";

    /// <summary>
    /// Key of the shared CancellationTokenSource that links all windows of one process for
    /// invalidation.
    /// </summary>
    private static string CacheTagKey(Guid businessProcessId)
        => $"bp-narrative-tag:{businessProcessId:N}";

    /// <summary>
    /// Reuses the process's existing token source or creates one, so entries cached for different
    /// windows share one token and expire together on InvalidateCache.
    /// </summary>
    private MemoryCacheEntryOptions BuildEntryOptions(Guid businessProcessId)
    {
        var cts = memoryCache.GetOrCreate(CacheTagKey(businessProcessId), _ => new CancellationTokenSource())!;
        return new MemoryCacheEntryOptions()
            .SetAbsoluteExpiration(CacheTtl)
            .AddExpirationToken(new CancellationChangeToken(cts.Token));
    }

    private sealed record NarrativeSnapshot(
        string ProcessName,
        string Observability,
        int WindowDays,
        int TotalRuns,
        int FailedRuns,
        IReadOnlyList<AlertHeadline> Alerts,
        int UnacknowledgedAlertsCount,
        int ActiveDirectivesCount,
        DriftSnapshot? LatestDrift,
        ReferenceShiftSnapshot? ReferenceShift)
    {
        /// <summary>
        /// Failed runs, unacknowledged alerts, drift and the reference shift do not affect this
        /// check; with no runs, no alerts and no proposed directives the model is not called.
        /// </summary>
        public bool HasNoData
            => TotalRuns == 0
                && Alerts.Count == 0
                && ActiveDirectivesCount == 0;
    }

    private sealed record AlertHeadline(string Severity, string Title);

    private sealed record DriftSnapshot(double Structural, double Performance);

    private sealed record ReferenceShiftSnapshot(
        string Name,
        int AddedEdges,
        int RemovedEdges,
        int BaselineCases,
        int CandidateCases,
        string? TopShiftActivity,
        double TopShiftPercent);
}
