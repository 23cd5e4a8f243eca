/*
 * Manages insight suppression rules for each business process. It fetches active rules, matches a
 * finding against a rule list, and creates or updates a rule when a PigInsight is dismissed. It
 * also deactivates rules for an insight and proposes new rules, returning how many it proposed as
 * an int.
 */
using WelveLia.AI.Models.CorporateMemoryLearning;
using WelveLia.AI.Models.Graph;

namespace WelveLia.AI.Services.Discovery;

public interface IInsightSuppressionService
{
    Task<IReadOnlyList<InsightSuppressionRule>> GetActiveRulesAsync(Guid businessProcessId, CancellationToken cancellationToken);

    /// <summary>
    /// Works synchronously over a rule list the caller passes in, such as the one
    /// GetActiveRulesAsync returns; the nullable return allows for a finding that matches no rule.
    /// </summary>
    InsightSuppressionRule? Match(
        string findingKey,
        string category,
        string? relatedEntityId,
        IReadOnlyList<InsightSuppressionRule> rules);

    Task UpsertFromDismissAsync(
        PigInsight insight,
        DismissReason reason,
        string userId,
        CancellationToken cancellationToken);

    Task DeactivateForAsync(PigInsight insight, CancellationToken cancellationToken);

    Task<int> ProposeRulesAsync(Guid businessProcessId, CancellationToken cancellationToken);
}
