/*
 * Keeps a layered memory of analysed processes over the EF Core context: an organization profile
 * from the first ClientContext row, per-process knowledge from calibrated thresholds and the last
 * ten snapshots, an operational view of recent insights with their feedback, and a log of
 * recommended actions and outcomes. The organization, process-knowledge and action-learning reads
 * are cached in IMemoryCache with fixed expirations, while the operational view always queries.
 * Writes that change a cached layer save first and then remove its key, so the next read rebuilds
 * it. GetPipelineContextAsync assembles a chosen subset of layers, and dismiss and restore pair
 * the insight change with the suppression service before one save.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using WelveLia.AI.Models.CorporateMemoryLearning;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Models.Intelligence;
using WelveLia.AI.Models.Memory;
using WelveLia.AI.Models.Memory.HierarchicalMemory;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.Discovery;

namespace WelveLia.AI.Services.Memory;

/// <summary>
/// <see cref="IHierarchicalMemoryStore"/>. Уровни L0, L1 и L3 кэшируются в памяти; write-методы сбрасывают кэш
/// соответствующего уровня.
/// </summary>
public sealed class HierarchicalMemoryStore(
    AiDbContext dbContext,
    IMemoryCache cache,
    IInsightSuppressionService suppression) : IHierarchicalMemoryStore
{
    /// <summary>
    /// The context is used one operation at a time by every method here. The cache holds only the
    /// three layer keys below. The suppression service is called only by the dismiss and restore
    /// paths.
    /// </summary>
    private readonly AiDbContext _db = dbContext;
    private readonly IMemoryCache _cache = cache;
    private readonly IInsightSuppressionService _suppression = suppression;

    /// <summary>
    /// The organization entry has a single fixed key. Per-process entries are the prefix plus the
    /// raw process name, so "Order" becomes "hm:pk:Order". Names differing only by case get
    /// separate entries.
    /// </summary>
    private const string OrganizationCacheKey = "hm:org";
    private const string ProcessKnowledgeCacheKeyPrefix = "hm:pk:";
    private const string ActionLearningCacheKeyPrefix = "hm:al:";

    /// <summary>
    /// Each entry expires a fixed time after it is set, whether or not it is read again. Until then
    /// a read can return data up to that old, unless a write in this class removes the key first.
    /// </summary>
    private static readonly TimeSpan L0CacheDuration = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan L1CacheDuration = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan L3CacheDuration = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Builds the organization layer from the first ClientContext row plus two table counts, and
    /// caches the result for 30 minutes.
    /// </summary>
    public async Task<OrganizationKnowledge> GetOrganizationAsync(CancellationToken cancellationToken = default)
    {
        // A stored null is treated as a miss, so only a real object short-circuits the database.
        if (_cache.TryGetValue(OrganizationCacheKey, out OrganizationKnowledge? cached) && cached is not null)
        {
            return cached;
        }

        // FirstOrDefaultAsync without ordering means whichever row the database returns first. The
        // profile is effectively expected to be a single row.
        var clientContext = await _db.ClientContexts.AsNoTracking().FirstOrDefaultAsync(cancellationToken);
        if (clientContext is null)
        {
            // With no profile row, an empty object is cached as well. Repeated calls therefore do
            // not hit the database until the entry expires or UpdateOrganizationAsync removes it.
            var emptyOrganization = new OrganizationKnowledge();
            _cache.Set(OrganizationCacheKey, emptyOrganization, L0CacheDuration);
            return emptyOrganization;
        }

        // Both counts cover the whole tables, not a single process. TotalAnalysisRuns is the
        // number of snapshot rows across all processes.
        var processCount = await _db.PigProcessMaps.CountAsync(cancellationToken);
        var totalAnalysisRuns = await _db.AnalysisSnapshots.CountAsync(cancellationToken);

        var organization = new OrganizationKnowledge
        {
            Industry = clientContext.Industry,
            CompanySize = clientContext.CompanySize,
            ErpSystems = clientContext.ErpSystems,
            ProcessMaturity = clientContext.ProcessMaturity,
            LicensedModules = clientContext.LicensedModules,
            ProcessCount = processCount,
            TotalAnalysisRuns = totalAnalysisRuns,
            LastUpdated = clientContext.UpdatedAt
        };

        _cache.Set(OrganizationCacheKey, organization, L0CacheDuration);
        return organization;
    }

    /// <summary>
    /// Upserts the single profile row. Null fields in the update mean "leave unchanged" on an
    /// existing row, but are written as given when the row is first created.
    /// </summary>
    public async Task UpdateOrganizationAsync(OrganizationKnowledgeUpdate update, CancellationToken cancellationToken = default)
    {
        var clientContext = await _db.ClientContexts.FirstOrDefaultAsync(cancellationToken);

        if (clientContext is null)
        {
            // On creation a missing ProcessMaturity becomes 1, and UpdatedAt is left to the
            // entity's own default.
            clientContext = new ClientContext
            {
                Industry = update.Industry,
                CompanySize = update.CompanySize,
                ErpSystems = update.ErpSystems,
                ProcessMaturity = update.ProcessMaturity ?? 1
            };
            _db.ClientContexts.Add(clientContext);
        }
        else
        {
            // Only non-null values overwrite, so a caller cannot clear Industry, CompanySize or
            // ErpSystems to null through this method.
            if (update.Industry is not null) clientContext.Industry = update.Industry;
            if (update.CompanySize is not null) clientContext.CompanySize = update.CompanySize;
            if (update.ErpSystems is not null) clientContext.ErpSystems = update.ErpSystems;
            if (update.ProcessMaturity.HasValue) clientContext.ProcessMaturity = update.ProcessMaturity.Value;
            clientContext.UpdatedAt = DateTime.UtcNow;
        }

        await _db.SaveChangesAsync(cancellationToken);
        // The key is removed after the save succeeds. If SaveChangesAsync throws, the old cached
        // profile stays in place.
        _cache.Remove(OrganizationCacheKey);
    }

    /// <summary>
    /// Returns thresholds, trend and the latest snapshot for one process. Returns null when the
    /// process has neither thresholds nor snapshots; that null is not cached, so such lookups query
    /// the database every time.
    /// </summary>
    public async Task<Models.Memory.HierarchicalMemory.ProcessKnowledge?> GetProcessKnowledgeAsync(string processName, CancellationToken cancellationToken = default)
    {
        var cacheKey = ProcessKnowledgeCacheKeyPrefix + processName;
        if (_cache.TryGetValue(cacheKey, out Models.Memory.HierarchicalMemory.ProcessKnowledge? cached) && cached is not null)
        {
            return cached;
        }

        var thresholds = await _db.CalibratedThresholds
            .AsNoTracking()
            .Where(threshold => threshold.ProcessName == processName)
            .ToListAsync(cancellationToken);

        // Only the ten newest snapshots are loaded. This list feeds the latest snapshot, the trend
        // and AnalysisRunCount, so the run count here never exceeds 10.
        var snapshots = await _db.AnalysisSnapshots
            .AsNoTracking()
            .Where(snapshot => snapshot.ProcessName == processName)
            .OrderByDescending(snapshot => snapshot.AnalyzedAt)
            .Take(10)
            .ToListAsync(cancellationToken);

        if (thresholds.Count == 0 && snapshots.Count == 0)
        {
            return null;
        }

        // Because the list is newest first, element 0 is the most recent run. It is null when only
        // thresholds exist.
        var currentSnapshot = snapshots.FirstOrDefault();
        // A broken override JSON turns into a null override rather than failing the whole read;
        // see DeserializeOverride.
        var thresholdInfos = thresholds
            .Select(threshold => new ThresholdInfo(
                threshold.MetricName,
                threshold.MedianValue,
                threshold.P25Value,
                threshold.P75Value,
                threshold.WarningBound,
                threshold.CriticalBound,
                threshold.Direction.ToString(),
                threshold.Confidence.ToString(),
                threshold.DataPoints,
                DeserializeOverride(threshold.UserOverrideJson)))
            .ToList();

        var knowledge = new Models.Memory.HierarchicalMemory.ProcessKnowledge
        {
            ProcessName = processName,
            ProcessMapId = currentSnapshot?.PigGraphVersionId,
            Thresholds = thresholdInfos,
            Trend = BuildTrend(snapshots),
            LatestSnapshot = currentSnapshot is not null
                ? new SnapshotInfo(
                    currentSnapshot.TotalCases,
                    currentSnapshot.TotalVariants,
                    currentSnapshot.ConformanceFitness,
                    currentSnapshot.MedianCycleTime,
                    currentSnapshot.DriftDistance,
                    currentSnapshot.AnalyzedAt)
                : null,
            AnalysisRunCount = snapshots.Count,
            LastAnalyzedAt = currentSnapshot?.AnalyzedAt
        };

        // Cached for 5 minutes. OverrideThresholdAsync, ClearThresholdOverrideAsync and
        // RecordDiscoveryResultsAsync remove this key.
        _cache.Set(cacheKey, knowledge, L1CacheDuration);
        return knowledge;
    }

    /// <summary>
    /// Lists every process that has at least one snapshot, together with its latest conformance,
    /// drift and map id. It also counts open critical insights and derives a stage from the counts.
    /// Processes with no snapshots do not appear.
    /// </summary>
    public async Task<IReadOnlyList<ProcessKnowledgeSummary>> GetProcessPortfolioAsync(CancellationToken cancellationToken = default)
    {
        // The grouping, count, max and the three "latest" subqueries are translated by EF into one
        // server query. Each Latest field takes the value from the row with the greatest
        // AnalyzedAt.
        var snapshotSummaries = await _db.AnalysisSnapshots
            .AsNoTracking()
            .GroupBy(snapshot => snapshot.ProcessName)
            .Select(group => new
            {
                ProcessName = group.Key,
                AnalysisRunCount = group.Count(),
                LatestAnalyzedAt = group.Max(snapshot => snapshot.AnalyzedAt),
                LatestConformance = group
                    .OrderByDescending(snapshot => snapshot.AnalyzedAt)
                    .Select(snapshot => snapshot.ConformanceFitness)
                    .FirstOrDefault(),
                LatestDrift = group
                    .OrderByDescending(snapshot => snapshot.AnalyzedAt)
                    .Select(snapshot => snapshot.DriftDistance)
                    .FirstOrDefault(),
                LatestMapId = group
                    .OrderByDescending(snapshot => snapshot.AnalyzedAt)
                    .Select(snapshot => snapshot.PigGraphVersionId)
                    .FirstOrDefault()
            })
            .ToListAsync(cancellationToken);

        if (snapshotSummaries.Count == 0)
        {
            return [];
        }

        // The process names are sent to the database as an IN list so that critical insights are
        // counted only for listed processes.
        var processNamesSet = snapshotSummaries.Select(summary => summary.ProcessName).ToList();
        // Only insights with Severity exactly "Critical" that are not dismissed are counted.
        // "High" is not included here, unlike HighSeverityAnomalyCount in
        // GetOperationalStateAsync.
        var criticalCounts = await _db.PigInsights
            .AsNoTracking()
            .Where(insight => processNamesSet.Contains(insight.ProcessName)
                              && insight.Severity == "Critical"
                              && !insight.IsDismissed)
            .GroupBy(insight => insight.ProcessName)
            .Select(group => new { ProcessName = group.Key, Count = group.Count() })
            .ToDictionaryAsync(group => group.ProcessName, group => group.Count, cancellationToken);

        return snapshotSummaries
            .Select(summary =>
            {
                // A process with no open critical insights is absent from the dictionary.
                // TryGetValue then leaves criticalCount at 0.
                criticalCounts.TryGetValue(summary.ProcessName, out var criticalCount);
                var stage = DetermineStage(summary.AnalysisRunCount, criticalCount);
                return new ProcessKnowledgeSummary(
                    summary.ProcessName,
                    summary.LatestMapId,
                    summary.AnalysisRunCount,
                    summary.LatestAnalyzedAt,
                    summary.LatestConformance,
                    summary.LatestDrift,
                    criticalCount,
                    stage);
            })
            .ToList();
    }

    /// <summary>
    /// Stores a manual override on an existing calibrated threshold. If no threshold exists for the
    /// process and metric pair, the call does nothing and creates no row.
    /// </summary>
    public async Task OverrideThresholdAsync(string processName, string metricName, ThresholdOverride manualOverride, CancellationToken cancellationToken = default)
    {
        var threshold = await _db.CalibratedThresholds
            .FirstOrDefaultAsync(thresholdRecord => thresholdRecord.ProcessName == processName && thresholdRecord.MetricName == metricName, cancellationToken);

        if (threshold is null)
        {
            return;
        }

        // The override is kept as JSON and read back through DeserializeOverride in
        // GetProcessKnowledgeAsync. Writing it again replaces any earlier override.
        threshold.UserOverrideJson = JsonSerializer.Serialize(manualOverride);
        await _db.SaveChangesAsync(cancellationToken);
        _cache.Remove(ProcessKnowledgeCacheKeyPrefix + processName);
    }

    /// <summary>
    /// Clears a stored override. It returns early when the threshold is missing or already has no
    /// override, so no save and no cache removal happen in that case.
    /// </summary>
    public async Task ClearThresholdOverrideAsync(string processName, string metricName, CancellationToken cancellationToken = default)
    {
        var threshold = await _db.CalibratedThresholds
            .FirstOrDefaultAsync(thresholdRecord => thresholdRecord.ProcessName == processName && thresholdRecord.MetricName == metricName, cancellationToken);

        if (threshold is null || threshold.UserOverrideJson is null)
        {
            return;
        }

        threshold.UserOverrideJson = null;
        await _db.SaveChangesAsync(cancellationToken);
        _cache.Remove(ProcessKnowledgeCacheKeyPrefix + processName);
    }

    /// <summary>
    /// Builds the operational view for one process without caching, so dismissals and new feedback
    /// show up immediately. It issues five sequential queries on the same context.
    /// </summary>
    public async Task<OperationalState> GetOperationalStateAsync(string processName, int insightLimit = 10, CancellationToken cancellationToken = default)
    {
        // Only the newest insightLimit insights, by CreatedAt, form RecentInsights and feed the
        // anomaly count. Dismissed insights are included.
        var insights = await _db.PigInsights
            .AsNoTracking()
            .Where(insight => insight.ProcessName == processName)
            .OrderByDescending(insight => insight.CreatedAt)
            .Take(insightLimit)
            .ToListAsync(cancellationToken);

        var insightIds = insights.Select(insight => insight.Id).ToList();
        // Feedback for the recent insights is grouped by insight and feedback type. For example,
        // two Useful and one NotRelevant rows for an insight become two groups that sum to useful
        // 2 and notRelevant 1.
        var feedbackCounts = await _db.InsightFeedbacks
            .AsNoTracking()
            .Where(feedback => insightIds.Contains(feedback.InsightId))
            .GroupBy(feedback => new { feedback.InsightId, feedback.Feedback })
            .Select(group => new { group.Key.InsightId, group.Key.Feedback, Count = group.Count() })
            .ToListAsync(cancellationToken);

        var insightInfos = insights
            .Select(insight =>
            {
                // The filter runs in memory over the grouped rows. Feedback types other than
                // Useful and NotRelevant are not shown per insight.
                var entryFeedback = feedbackCounts.Where(feedback => feedback.InsightId == insight.Id).ToList();
                var useful = entryFeedback.Where(feedback => feedback.Feedback == FeedbackType.Useful).Sum(feedback => feedback.Count);
                var notRelevant = entryFeedback.Where(feedback => feedback.Feedback == FeedbackType.NotRelevant).Sum(feedback => feedback.Count);
                return new InsightInfo(
                    insight.Id,
                    insight.Category,
                    insight.Severity,
                    insight.Title,
                    insight.CreatedAt,
                    useful,
                    notRelevant,
                    insight.IsDismissed);
            })
            .ToList();

        // This counts Critical or High insights that are not dismissed, but only among the recent
        // insights loaded above, not across the whole process.
        var criticalAnomalyCount = insights.Count(insight => insight.Severity is "Critical" or "High" && !insight.IsDismissed);

        var latestSnapshot = await _db.AnalysisSnapshots
            .AsNoTracking()
            .Where(snapshot => snapshot.ProcessName == processName)
            .OrderByDescending(snapshot => snapshot.AnalyzedAt)
            .FirstOrDefaultAsync(cancellationToken);

        // All insight ids of the process are loaded here, not just the recent ones. The per-type
        // feedback profile therefore covers the full history.
        var processInsightIds = await _db.PigInsights
            .AsNoTracking()
            .Where(insight => insight.ProcessName == processName)
            .Select(insight => insight.Id)
            .ToListAsync(cancellationToken);

        var feedbackGrouped = await _db.InsightFeedbacks
            .AsNoTracking()
            .Where(feedback => processInsightIds.Contains(feedback.InsightId))
            .GroupBy(feedback => new { feedback.InsightType, feedback.Feedback })
            .Select(group => new { group.Key.InsightType, group.Key.Feedback, Count = group.Count() })
            .ToListAsync(cancellationToken);

        // Groups with a null or empty InsightType are dropped. That includes feedback recorded by
        // RecordInsightFeedbackAsync for an insight that no longer existed.
        var feedbackByType = feedbackGrouped
            .Where(group => !string.IsNullOrEmpty(group.InsightType))
            .GroupBy(group => group.InsightType)
            .ToDictionary(
                group => group.Key,
                group =>
                {
                    var useful = group.Where(feedback => feedback.Feedback == FeedbackType.Useful).Sum(feedback => feedback.Count);
                    var notRelevant = group.Where(feedback => feedback.Feedback == FeedbackType.NotRelevant).Sum(feedback => feedback.Count);
                    var incorrect = group.Where(feedback => feedback.Feedback == FeedbackType.Incorrect).Sum(feedback => feedback.Count);
                    // The total counts every feedback value, so it can exceed useful plus
                    // notRelevant plus incorrect. For example, 3 Useful and 1 Incorrect give
                    // FeedbackProfile(4, 3, 0, 1).
                    return new FeedbackProfile(group.Sum(feedback => feedback.Count), useful, notRelevant, incorrect);
                });

        return new OperationalState
        {
            ProcessName = processName,
            RecentInsights = insightInfos,
            HighSeverityAnomalyCount = criticalAnomalyCount,
            LatestDriftScore = latestSnapshot?.DriftDistance,
            FeedbackByInsightType = feedbackByType
        };
    }

    /// <summary>
    /// Appends a feedback row. It does not change the insight itself and does not touch the cache.
    /// </summary>
    public async Task RecordInsightFeedbackAsync(
        Guid insightId,
        FeedbackType feedback,
        string userId,
        string? comment = null,
        CancellationToken cancellationToken = default)
    {
        // The insight's Category is copied into the feedback as its type, which is the key
        // GetOperationalStateAsync groups on. A missing insight still gets a feedback row, with an
        // empty type.
        var insightType = await _db.PigInsights
            .AsNoTracking()
            .Where(insight => insight.Id == insightId)
            .Select(insight => insight.Category)
            .FirstOrDefaultAsync(cancellationToken) ?? string.Empty;

        var record = new InsightFeedback
        {
            UserId = userId,
            InsightId = insightId,
            InsightType = insightType,
            Feedback = feedback,
            UserComment = comment
        };

        _db.InsightFeedbacks.Add(record);
        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Marks an insight dismissed without recording a reason, feedback or suppression. A missing id
    /// is ignored.
    /// </summary>
    public async Task DismissInsightAsync(Guid insightId, CancellationToken cancellationToken = default)
    {
        var insight = await _db.PigInsights.FirstOrDefaultAsync(item => item.Id == insightId, cancellationToken);
        if (insight is null)
        {
            return;
        }

        insight.IsDismissed = true;
        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Dismisses an insight, records the reason as feedback and lets the suppression service act on
    /// the dismissal. A missing id is ignored.
    /// </summary>
    public async Task DismissInsightWithReasonAsync(
        Guid insightId,
        DismissReason reason,
        string userId,
        string? comment = null,
        CancellationToken cancellationToken = default)
    {
        var insight = await _db.PigInsights.FirstOrDefaultAsync(item => item.Id == insightId, cancellationToken);
        if (insight is null)
        {
            return;
        }

        insight.IsDismissed = true;

        // The reason is stored twice: mapped to a FeedbackType, so it counts in feedback profiles,
        // and as the raw DismissReason.
        var feedbackRecord = new InsightFeedback
        {
            UserId = userId,
            InsightId = insightId,
            InsightType = insight.Category,
            Feedback = DismissReasonMapping.ToFeedbackType(reason),
            DismissReason = reason,
            UserComment = comment
        };
        _db.InsightFeedbacks.Add(feedbackRecord);

        // This runs before the only SaveChangesAsync. The dismissed flag and the feedback row are
        // therefore saved only after the suppression call returns, and if it throws, neither is
        // persisted.
        await _suppression.UpsertFromDismissAsync(insight, reason, userId, cancellationToken);

        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Undoes a dismissal. It also detaches the insight from its suppression rule and asks the
    /// suppression service to deactivate what applied to it, then saves once.
    /// </summary>
    public async Task RestoreInsightAsync(Guid insightId, CancellationToken cancellationToken = default)
    {
        var insight = await _db.PigInsights.FirstOrDefaultAsync(item => item.Id == insightId, cancellationToken);
        if (insight is null)
        {
            return;
        }

        insight.IsDismissed = false;
        // ListLayeredInsightsAsync excludes every insight with a SuppressedByRuleId. Clearing it
        // makes a restored insight visible there again.
        insight.SuppressedByRuleId = null;
        await _suppression.DeactivateForAsync(insight, cancellationToken);
        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the newest action outcomes of a process, by CreatedAt, and caches them for 10
    /// minutes under a key made from the process name.
    /// </summary>
    public async Task<ActionLearningState> GetActionLearningAsync(string processName, int actionLimit = 10, CancellationToken cancellationToken = default)
    {
        var cacheKey = ActionLearningCacheKeyPrefix + processName;
        if (_cache.TryGetValue(cacheKey, out ActionLearningState? cached) && cached is not null)
        {
            return cached;
        }

        // The database query is materialized first. The projection into ActionOutcomeInfo,
        // including Status.ToString(), then runs in memory.
        var outcomes = (await _db.ActionOutcomes
                .AsNoTracking()
                .Where(outcome => outcome.ProcessName == processName)
                .OrderByDescending(outcome => outcome.CreatedAt)
                .Take(actionLimit)
                .ToListAsync(cancellationToken))
            .Select(outcome => new ActionOutcomeInfo(
                outcome.Id,
                outcome.Recommendation,
                outcome.RecommendationType,
                outcome.Status.ToString(),
                outcome.MetricBefore,
                outcome.MetricAfter,
                outcome.MetricName,
                outcome.AiEstimatedRoi,
                outcome.UserConfirmedRoi,
                outcome.CreatedAt,
                outcome.CompletedAt))
            .ToList();

        var state = new ActionLearningState
        {
            ProcessName = processName,
            Outcomes = outcomes,
            RecentRequests = []
        };

        _cache.Set(cacheKey, state, L3CacheDuration);
        return state;
    }

    /// <summary>
    /// Applies a partial update to an outcome. Null fields are left as they are, and a missing id
    /// is ignored.
    /// </summary>
    public async Task UpdateActionOutcomeAsync(Guid outcomeId, ActionOutcomeUpdate update, CancellationToken cancellationToken = default)
    {
        var outcome = await _db.ActionOutcomes.FirstOrDefaultAsync(item => item.Id == outcomeId, cancellationToken);
        if (outcome is null)
        {
            return;
        }

        if (update.Status.HasValue) outcome.Status = update.Status.Value;
        if (update.ActionTaken is not null) outcome.ActionTaken = update.ActionTaken;
        if (update.MetricAfter.HasValue) outcome.MetricAfter = update.MetricAfter.Value;
        if (update.MeasuredResult is not null) outcome.MeasuredResult = update.MeasuredResult;
        if (update.UserConfirmedRoi.HasValue) outcome.UserConfirmedRoi = update.UserConfirmedRoi.Value;

        // Every update that sets Completed or Measured stamps CompletedAt with the current UTC
        // time, overwriting any earlier stamp.
        if (update.Status is ActionStatus.Completed or ActionStatus.Measured)
        {
            outcome.CompletedAt = DateTime.UtcNow;
        }

        await _db.SaveChangesAsync(cancellationToken);
        // The cache key uses the ProcessName stored on the outcome, so the right process entry is
        // removed without the caller naming it.
        _cache.Remove(ActionLearningCacheKeyPrefix + outcome.ProcessName);
    }

    /// <summary>
    /// Creates a Recommended outcome from a stored action request and returns its id. It throws
    /// InvalidOperationException when the request does not exist.
    /// </summary>
    public async Task<Guid> CreateActionOutcomeFromRequestAsync(Guid actionRequestId, CancellationToken cancellationToken = default)
    {
        // ProcessMap is included because its Name becomes the outcome's ProcessName and the cache
        // key.
        var actionRequest = await _db.PigActionRequests
            .Include(request => request.ProcessMap)
            .FirstOrDefaultAsync(request => request.Id == actionRequestId, cancellationToken)
            ?? throw new InvalidOperationException($"PigActionRequest с Id={actionRequestId} не найден.");

        var processName = actionRequest.ProcessMap.Name;

        var outcome = new ActionOutcome
        {
            ProcessName = processName,
            Recommendation = actionRequest.Reasoning,
            RecommendationType = actionRequest.ActionType,
            SourceInsightId = actionRequest.RelatedInsightId,
            Status = ActionStatus.Recommended
        };

        _db.ActionOutcomes.Add(outcome);
        await _db.SaveChangesAsync(cancellationToken);
        _cache.Remove(ActionLearningCacheKeyPrefix + processName);

        // The id is read after SaveChangesAsync, once the entity has been persisted.
        return outcome.Id;
    }

    /// <summary>
    /// Each Include flag in the request selects one layer. Layers not requested stay null in the
    /// result, and cached layers may come from the cache rather than the database.
    /// </summary>
    public async Task<PipelineMemoryContext> GetPipelineContextAsync(
        string processName,
        PipelineMemoryRequest request,
        CancellationToken cancellationToken = default)
    {
        // Последовательно: Task.WhenAll(... , ...) вызывало бы несколько concurrent операций на том же
        // scoped AiDbContext.
        OrganizationKnowledge? organization = null;
        Models.Memory.HierarchicalMemory.ProcessKnowledge? processKnowledge = null;
        OperationalState? operationalState = null;
        ActionLearningState? actionLearning = null;

        if (request.IncludeOrganization)
        {
            organization = await GetOrganizationAsync(cancellationToken);
        }

        if (request.IncludeProcessKnowledge)
        {
            processKnowledge = await GetProcessKnowledgeAsync(processName, cancellationToken);
        }

        if (request.IncludeOperationalState)
        {
            operationalState = await GetOperationalStateAsync(processName, request.InsightLimit, cancellationToken);
        }

        if (request.IncludeActionLearning)
        {
            actionLearning = await GetActionLearningAsync(processName, request.ActionLimit, cancellationToken);
        }

        return new PipelineMemoryContext
        {
            Organization = organization,
            ProcessKnowledge = processKnowledge,
            OperationalState = operationalState,
            ActionLearning = actionLearning
        };
    }

    /// <summary>
    /// Turns each new action request from a discovery run into a Recommended outcome. It saves them
    /// in one batch, then removes the process-knowledge and action-learning entries.
    /// </summary>
    public async Task RecordDiscoveryResultsAsync(string processName, DiscoveryMemoryWrite writeRequest, CancellationToken cancellationToken = default)
    {
        // SaveChangesAsync runs only when there is at least one new request. A null or empty list
        // skips it.
        if (writeRequest.NewActionRequests is { Count: > 0 })
        {
            foreach (var actionRequest in writeRequest.NewActionRequests)
            {
                var outcome = new ActionOutcome
                {
                    ProcessName = processName,
                    Recommendation = actionRequest.Reasoning,
                    RecommendationType = actionRequest.ActionType,
                    SourceInsightId = actionRequest.RelatedInsightId,
                    Status = ActionStatus.Recommended
                };
                _db.ActionOutcomes.Add(outcome);
            }

            await _db.SaveChangesAsync(cancellationToken);
        }

        // The cache removal happens even when nothing was saved, so the next reads of these two
        // layers always rebuild from the database.
        _cache.Remove(ProcessKnowledgeCacheKeyPrefix + processName);
        _cache.Remove(ActionLearningCacheKeyPrefix + processName);
    }

    /// <summary>
    /// Null, empty or malformed JSON all yield null, so a bad stored override never breaks
    /// GetProcessKnowledgeAsync.
    /// </summary>
    private static ThresholdOverride? DeserializeOverride(string? json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<ThresholdOverride>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Compares the newest and oldest of the loaded snapshots, at most ten. It needs at least two
    /// snapshots and returns null otherwise.
    /// </summary>
    private static TrendInfo? BuildTrend(List<Models.CorporateMemoryLearning.AnalysisSnapshot> snapshots)
    {
        if (snapshots.Count < 2)
        {
            return null;
        }

        // Снимки лежат в порядке OrderByDescending по AnalyzedAt, поэтому индекс 0 — самый свежий.
        var latest = snapshots[0];
        var oldest = snapshots[^1];

        // A delta is computed only when both ends have a value. Otherwise it stays null and that
        // part is left out of the summary.
        double? conformanceDelta = (latest.ConformanceFitness.HasValue && oldest.ConformanceFitness.HasValue)
            ? latest.ConformanceFitness.Value - oldest.ConformanceFitness.Value
            : null;

        // The difference of two cycle times is expressed in hours. For example, newest 30h and
        // oldest 36h give -6.0.
        double? medianCycleTimeDeltaHours = (latest.MedianCycleTime.HasValue && oldest.MedianCycleTime.HasValue)
            ? (latest.MedianCycleTime.Value - oldest.MedianCycleTime.Value).TotalHours
            : null;

        var fragments = new List<string>();
        if (conformanceDelta.HasValue)
        {
            // A delta of zero counts as improvement. For example, newest 0.85 and oldest 0.80 give
            // "conformance улучшение на 0.05".
            var direction = conformanceDelta.Value >= 0 ? "улучшение" : "ухудшение";
            fragments.Add($"conformance {direction} на {Math.Abs(conformanceDelta.Value):F2}");
        }

        if (medianCycleTimeDeltaHours.HasValue)
        {
            // A lower cycle time is good, so zero or negative means speed-up. The -6.0 example
            // gives "cycle time ускорение на 6.0ч".
            var direction = medianCycleTimeDeltaHours.Value <= 0 ? "ускорение" : "замедление";
            fragments.Add($"cycle time {direction} на {Math.Abs(medianCycleTimeDeltaHours.Value):F1}ч");
        }

        // The fallback text is used only when neither delta could be computed, not when both are
        // zero.
        var summary = fragments.Count > 0
            ? string.Join(", ", fragments)
            : "без значимых изменений";

        return new TrendInfo(summary, conformanceDelta, medianCycleTimeDeltaHours, snapshots.Count);
    }

    /// <summary>
    /// The checks run in order: zero runs gives MapOnly even if critical insights exist, then any
    /// critical count gives AttentionRequired, otherwise Analyzed.
    /// </summary>
    private static ProcessStage DetermineStage(int analysisRunCount, int criticalAnomalyCount)
    {
        if (analysisRunCount == 0)
        {
            return ProcessStage.MapOnly;
        }

        if (criticalAnomalyCount > 0)
        {
            return ProcessStage.AttentionRequired;
        }

        return ProcessStage.Analyzed;
    }

    /// <summary>
    /// Builds one filtered page of insights for a business process, reached through the insight's
    /// ProcessMap. Insights held by a suppression rule are always excluded.
    /// </summary>
    public async Task<IReadOnlyList<PigInsight>> ListLayeredInsightsAsync(Guid businessProcessId, LayeredInsightQuery q, CancellationToken cancellationToken = default)
    {
        var query = _db.PigInsights.AsNoTracking()
            .Where(insight => insight.ProcessMap.BusinessProcessId == businessProcessId && insight.SuppressedByRuleId == null);
        // Without IncludeResolved only Status "Active" rows remain. Without IncludeDismissed,
        // dismissed rows are removed as well.
        if (!q.IncludeResolved) query = query.Where(insight => insight.Status == "Active");
        if (!q.IncludeDismissed) query = query.Where(insight => !insight.IsDismissed);
        // A blank or whitespace Severity, Category or Surface means no filter on that field. Any
        // other value must match exactly.
        if (!string.IsNullOrWhiteSpace(q.Severity)) query = query.Where(insight => insight.Severity == q.Severity);
        if (!string.IsNullOrWhiteSpace(q.Category)) query = query.Where(insight => insight.Category == q.Category);
        if (!string.IsNullOrWhiteSpace(q.Surface)) query = query.Where(insight => insight.Surface == q.Surface);
        // Resolved tabs page by CreatedAt, the active list by LastSeenAt; the cutoff is strict.
        if (q.Before is { } before)
            query = q.IncludeResolved ? query.Where(insight => insight.CreatedAt < before) : query.Where(insight => insight.LastSeenAt < before);
        // The sort key matches the cutoff key above. Passing the last row's CreatedAt or
        // LastSeenAt as Before fetches the next page without repeating rows, apart from rows with
        // identical timestamps.
        var ordered = q.IncludeResolved ? query.OrderByDescending(insight => insight.CreatedAt) : query.OrderByDescending(insight => insight.LastSeenAt);
        return await ordered.Take(q.Limit).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Returns every snapshot of one insight within one business process, oldest first by RunAt,
    /// with no limit.
    /// </summary>
    public async Task<IReadOnlyList<PigInsightSnapshot>> ListInsightHistoryAsync(Guid businessProcessId, Guid insightId, CancellationToken cancellationToken = default) =>
        await _db.PigInsightSnapshots.AsNoTracking()
            .Where(snapshot => snapshot.BusinessProcessId == businessProcessId && snapshot.InsightId == insightId)
            .OrderBy(snapshot => snapshot.RunAt).ToListAsync(cancellationToken);
}
