/*
 * Keeps per-business-process rules that hide insights: it loads the active, unexpired rules,
 * matches a finding against them, records a user rule when an insight is dismissed, archives such
 * rules for an insight, and proposes category-wide rules from repeated dismissals. The upsert and
 * deactivate methods only stage changes on the shared context and leave saving to the caller,
 * while ProposeRulesAsync saves its own additions. Both insight-based methods resolve the business
 * process through the insight's process map and do nothing when no map is found.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Models.CorporateMemoryLearning;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Persistence;

namespace WelveLia.AI.Services.Discovery;

public sealed class InsightSuppressionService : IInsightSuppressionService
{
    private readonly AiDbContext _dbContext;
    /// <summary>
    /// Number of NotInteresting dismissals of one insight, counting the current one, before its
    /// finding key is hidden.
    /// </summary>
    private const int SuppressionThreshold = 3;
    /// <summary>
    /// Minimum number of distinct dismissed insights sharing a category and related entity before a
    /// rule is proposed.
    /// </summary>
    private const int ProposalThreshold = 3;

    public InsightSuppressionService(AiDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<IReadOnlyList<InsightSuppressionRule>> GetActiveRulesAsync(
        Guid businessProcessId, CancellationToken cancellationToken)
    {
        // Expiry is compared in UTC, and a rule with no ExpiresAt never expires.
        var now = DateTime.UtcNow;
        return await _dbContext.InsightSuppressionRules
            .Where(rule =>
                rule.BusinessProcessId == businessProcessId &&
                rule.Status == RuleStatus.Active &&
                (rule.ExpiresAt == null || rule.ExpiresAt > now))
            .ToListAsync(cancellationToken);
    }

    public InsightSuppressionRule? Match(string findingKey, string category, string? relatedEntityId,
        IReadOnlyList<InsightSuppressionRule> rules)
    {
        // The first matching rule in list order wins, so the caller's ordering decides which rule
        // is returned when several apply.
        foreach (var rule in rules)
        {
            // A rule with a finding key matches only that exact key and never falls back to its
            // category.
            if (rule.FindingKey is not null)
            {
                if (rule.FindingKey == findingKey) return rule;
                continue;
            }

            if (rule.Category != category) continue;
            // A category rule with no related entity matches every entity in that category; for
            // example, a rule for category "A" with entity "e2" skips a finding in "A" for "e1".
            if (rule.RelatedEntityId is not null && rule.RelatedEntityId != relatedEntityId) continue;
            return rule;
        }

        return null;
    }

    public async Task UpsertFromDismissAsync(PigInsight insight, DismissReason reason, string userId,
        CancellationToken cancellationToken)
    {
        // Any other dismiss reason creates no rule.
        if (reason != DismissReason.FalsePositive && reason != DismissReason.OutOfScope &&
            reason != DismissReason.NotInteresting)
        {
            return;
        }

        var businessProcessId = await _dbContext.PigProcessMaps
            .Where(map => map.Id == insight.ProcessMapId)
            .Select(map => map.BusinessProcessId)
            .FirstOrDefaultAsync(cancellationToken);
        // FirstOrDefaultAsync yields Guid.Empty when no map row exists, which ends the call.
        if (businessProcessId == Guid.Empty) return;

        if (reason == DismissReason.NotInteresting)
        {
            // Auto-suppress the exact finding key once the insight is dismissed as not interesting for the third time.
            var repeats = await _dbContext.InsightFeedbacks
                .CountAsync(feedback => feedback.InsightId == insight.Id &&
                                        feedback.DismissReason == DismissReason.NotInteresting,
                    cancellationToken);

            // The +1 adds the current dismissal to the stored count: two stored NotInteresting
            // feedbacks give 2 + 1 = 3, which is not below 3, so a rule follows, while one stored
            // feedback returns early.
            if (repeats + 1 < SuppressionThreshold) return;
        }

        var existing = await _dbContext.InsightSuppressionRules.FirstOrDefaultAsync(rule =>
            rule.BusinessProcessId == businessProcessId &&
            rule.FindingKey == insight.FindingKey &&
            rule.Status == RuleStatus.Active,
            cancellationToken);

        // An active rule for the same key is refreshed in place rather than duplicated, and its
        // reason is overwritten by the latest dismissal.
        if (existing is not null)
        {
            existing.Reason = reason;
            existing.UpdatedAt = DateTime.UtcNow;
            return;
        }

        // A user ID that is not a GUID makes the system actor the owner.
        var ownerId = Guid.TryParse(userId, out var parsed) ? parsed : WelveLia.AI.Models.Audit.SystemActorIds.AiSystem;
        _dbContext.InsightSuppressionRules.Add(new InsightSuppressionRule
        {
            BusinessProcessId = businessProcessId,
            FindingKey = insight.FindingKey,
            Category = insight.Category,
            RelatedEntityId = insight.RelatedEntityId,
            Action = SuppressionAction.Hide,
            Reason = reason,
            Source = RuleSource.User,
            Status = RuleStatus.Active,
            OwnerUserId = ownerId
        });
    }

    /// <summary>
    /// Archives every active rule for the insight's finding key in its business process; like the
    /// upsert, it does not save.
    /// </summary>
    public async Task DeactivateForAsync(PigInsight insight, CancellationToken cancellationToken)
    {
        var businessProcessId = await _dbContext.PigProcessMaps
            .Where(map => map.Id == insight.ProcessMapId)
            .Select(map => map.BusinessProcessId)
            .FirstOrDefaultAsync(cancellationToken);
        if (businessProcessId == Guid.Empty) return;

        var existing = await _dbContext.InsightSuppressionRules.Where(rule =>
            rule.BusinessProcessId == businessProcessId &&
            rule.FindingKey == insight.FindingKey &&
            rule.Status == RuleStatus.Active).ToListAsync(cancellationToken);

        foreach (var rule in existing)
        {
            rule.Status = RuleStatus.Archived;
            rule.UpdatedAt = DateTime.UtcNow;
        }
    }

    public async Task<int> ProposeRulesAsync(Guid businessProcessId, CancellationToken cancellationToken)
    {
        // Categories/entities dismissed on at least three insights become Paused AI-generated proposals.
        var mapIds = await _dbContext.PigProcessMaps
            .Where(map => map.BusinessProcessId == businessProcessId)
            .Select(map => map.Id)
            .ToListAsync(cancellationToken);

        // A process with no maps has no insights, so nothing can be proposed.
        if (mapIds.Count == 0) return 0;

        // Distinct over category, entity and insight ID makes several feedback rows on one insight
        // count once, and insights without a related entity are left out.
        var dismissed = await _dbContext.InsightFeedbacks
            .Join(_dbContext.PigInsights, feedback => feedback.InsightId, source => source.Id,
                (feedback, source) => new { feedback, insight = source })
            .Where(row => mapIds.Contains(row.insight.ProcessMapId) &&
                          row.insight.RelatedEntityId != null &&
                          (row.feedback.DismissReason == DismissReason.NotInteresting ||
                           row.feedback.DismissReason == DismissReason.FalsePositive ||
                           row.feedback.DismissReason == DismissReason.OutOfScope))
            .Select(row => new { row.insight.Category, row.insight.RelatedEntityId, row.insight.Id })
            .Distinct()
            .ToListAsync(cancellationToken);

        // Grouping runs in memory on the fetched rows; for example, three distinct insights in
        // category "A" for entity "e1" form a candidate, while two do not.
        var groups = dismissed
            .GroupBy(row => new { row.Category, row.RelatedEntityId })
            .Where(group => group.Count() >= ProposalThreshold)
            .ToList();

        if (groups.Count == 0) return 0;

        var candidates = groups.Select(group => group.Key).ToList();

        // Active and Paused rules both block a new proposal, while archived ones do not, so an
        // archived pair can be proposed again.
        var existingRules = await _dbContext.InsightSuppressionRules
            .Where(rule => rule.BusinessProcessId == businessProcessId && rule.Status != RuleStatus.Archived)
            .Select(rule => new { rule.FindingKey, rule.Category, rule.RelatedEntityId })
            .ToListAsync(cancellationToken);

        var created = 0;
        foreach (var candidate in candidates)
        {
            // Only category-wide rules, those with no finding key, count as covering a candidate;
            // a finding-key rule for the same pair does not.
            var alreadyRuled = existingRules.Any(rule =>
                rule.FindingKey is null &&
                rule.Category == candidate.Category &&
                rule.RelatedEntityId == candidate.RelatedEntityId);

            if (alreadyRuled) continue;

            _dbContext.InsightSuppressionRules.Add(new InsightSuppressionRule
            {
                BusinessProcessId = businessProcessId,
                Category = candidate.Category,
                RelatedEntityId = candidate.RelatedEntityId,
                FindingKey = null,
                Action = SuppressionAction.Hide,
                Reason = DismissReason.NotInteresting,
                Source = RuleSource.AiGenerated,
                Status = RuleStatus.Paused,
                OwnerUserId = WelveLia.AI.Models.Audit.SystemActorIds.AiSystem
            });
            created++;
        }

        // The database is written only when at least one proposal was added.
        if (created > 0) await _dbContext.SaveChangesAsync(cancellationToken);
        return created;
    }

    /// <summary>
    /// Matching is case-insensitive on substrings, so "HighRisk" becomes "Warning", while any other
    /// value, including "Warning" itself, becomes "Info".
    /// </summary>
    public static string LowerSeverityLevel(string severity)
    {
        var level = severity.ToLowerInvariant();
        if (level.Contains("crit") || level.Contains("high") || level.Contains("error") || level.Contains("danger"))
        {
            return "Warning";
        }

        return "Info";
    }
}
