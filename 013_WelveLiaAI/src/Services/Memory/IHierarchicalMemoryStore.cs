using WelveLia.AI.Models.Graph;
using WelveLia.AI.Models.CorporateMemoryLearning;
using WelveLia.AI.Models.Memory.HierarchicalMemory;

namespace WelveLia.AI.Services.Memory;

/// <summary>
/// Store pre hierarchickú pamäť — proces-centric.
/// </summary>
public interface IHierarchicalMemoryStore
{
    // Organization memory

    /// <summary>
    /// Načíta Organization memory. Vracia snapshot DTO.
    /// </summary>
    Task<OrganizationKnowledge> GetOrganizationAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Aktualizuje Organization memory.
    /// </summary>
    Task UpdateOrganizationAsync(OrganizationKnowledgeUpdate update, CancellationToken cancellationToken = default);

    // Process memory

    Task<Models.Memory.HierarchicalMemory.ProcessKnowledge?> GetProcessKnowledgeAsync(string processName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Načíta portfólio známych procesov.
    /// </summary>
    Task<IReadOnlyList<ProcessKnowledgeSummary>> GetProcessPortfolioAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores a manual threshold for one process and metric pair. ClearThresholdOverrideAsync
    /// removes it only when given the same process name and metric name, so both calls must use
    /// identical names. Each pair is keyed separately, so an override on one metric leaves the
    /// others in that process alone.
    /// </summary>
    Task OverrideThresholdAsync(
        string processName,
        string metricName,
        ThresholdOverride manualOverride,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Odstráni manuálny threshold override pre daný process+metric.
    /// </summary>
    Task ClearThresholdOverrideAsync(
        string processName,
        string metricName,
        CancellationToken cancellationToken = default);

    // Operacionálny stav

    /// <summary>
    /// Operacionálny stav procesu pre model: insighty spolu s ich spätnou väzbou.
    /// </summary>
    Task<OperationalState> GetOperationalStateAsync(
        string processName,
        int insightLimit = 10,
        CancellationToken cancellationToken = default);

    // Insight feedback

    Task RecordInsightFeedbackAsync(
        Guid insightId,
        FeedbackType feedback,
        string userId,
        string? comment = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Mäkké vymazanie insightu bez uvedenia dôvodu.
    /// </summary>
    Task DismissInsightAsync(Guid insightId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Mäkké vymazanie insightu s dôvodom.
    /// </summary>
    Task DismissInsightWithReasonAsync(
        Guid insightId,
        DismissReason reason,
        string userId,
        string? comment = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Both dismiss methods are soft deletes, so a dismissed insight still exists for this call to
    /// bring back. It is keyed by the same insightId that the dismiss and feedback calls take. The
    /// operational state is read with a default limit of ten insights, so a restored insight may
    /// still fall outside that window.
    /// </summary>
    Task RestoreInsightAsync(Guid insightId, CancellationToken cancellationToken = default);

    // Action learning state

    /// <summary>
    /// Načíta Action Learning State pre daný process.
    /// </summary>
    Task<ActionLearningState> GetActionLearningAsync(
        string processName,
        int actionLimit = 10,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Aktualizuje ActionOutcome.
    /// </summary>
    Task UpdateActionOutcomeAsync(
        Guid outcomeId,
        ActionOutcomeUpdate update,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Vytvorí ActionOutcome pre daný request. Vracia outcome ID.
    /// </summary>
    Task<Guid> CreateActionOutcomeFromRequestAsync(
        Guid actionRequestId,
        CancellationToken cancellationToken = default);

    // Pipeline context

    Task<PipelineMemoryContext> GetPipelineContextAsync(
        string processName,
        PipelineMemoryRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Zapíše Process Memory po discovery.
    /// </summary>
    Task RecordDiscoveryResultsAsync(
        string processName,
        DiscoveryMemoryWrite writeRequest,
        CancellationToken cancellationToken = default);

    /// <summary>Insights of one business process, newest first, by the query's filters.</summary>
    Task<IReadOnlyList<PigInsight>> ListLayeredInsightsAsync(Guid businessProcessId, LayeredInsightQuery query, CancellationToken cancellationToken = default);

    /// <summary>The per-run snapshots of one insight, oldest first.</summary>
    Task<IReadOnlyList<PigInsightSnapshot>> ListInsightHistoryAsync(Guid businessProcessId, Guid insightId, CancellationToken cancellationToken = default);
}

/// <summary>Filters of the insight list; blank texts filter nothing.</summary>
public sealed record LayeredInsightQuery(int Limit, DateTime? Before, string? Severity, string? Category, bool IncludeDismissed, bool IncludeResolved, string? Surface);
