using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Persistence;

namespace WelveLia.AI.Services.Discovery;

/// <summary>
/// Replace‑all апсерт находок за один run.
/// ЗАМЕЩАЮТСЯ ВСЕ находки выбранного source за карту (а не только свои id) —
/// иначе под новым ключом накапливался бы шум. Per‑source изоляция: замена
/// source X не задевает source Y.
///
/// Тот же FindingKey → UPDATE (LastSeenAt/OccurrenceCount++/Status=Active/
/// Severity+Title+Description+Snapshot), НЕ новая строка. Исчезнувшие с того
/// же source → Resolved.
///
/// Snapshot (колонка История) пишется ТОЛЬКО при реальном изменении значимых
/// полей (статус/заголовок/описание/severity) или при первом появлении — иначе
/// каждый прогон создавал бы неотличимую от предыдущей строку и история
/// дублировалась бы.
/// </summary>
public sealed class FindingLifecycleService : IFindingLifecycleService
{
    private readonly AiDbContext _dbContext;
    private readonly IInsightSuppressionService _suppression;
    private readonly ILogger<FindingLifecycleService> _logger;

    public FindingLifecycleService(
        AiDbContext dbContext,
        IInsightSuppressionService suppression,
        ILogger<FindingLifecycleService> logger)
    {
        _dbContext = dbContext;
        _suppression = suppression;
        _logger = logger;
    }

    /// <summary>
    /// Applies one run's findings with a single concurrency retry: a second
    /// run can race this one, and only the unique index can serialize those two.
    /// On a conflict the tracked discovery entities are detached before
    /// reloading fresh state.
    /// </summary>
    public async Task<FindingUpsertResult> UpsertAsync(
        Guid processMapId,
        Guid discoveryContextId,
        string? processName,
        string source,
        IReadOnlyList<FindingNarration> narrations,
        CancellationToken cancellationToken,
        Func<string, string, string>? canonicalKeyFor = null,
        string surface = InsightSurface.Process)
    {
        var byKey = new Dictionary<string, FindingNarration>();

        foreach (var narration in narrations)
        {
            // первое вхождение побеждает; дубли — это нормализация эвристики
            byKey.TryAdd(narration.FindingKey, narration);
        }

        const int maxAttempts = 2;
        // No exit condition: the loop returns on success. On the second attempt the filter is
        // false, so the DbUpdateException reaches the caller.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await ApplyAndSaveAsync(
                    processMapId, discoveryContextId, processName, source,
                    surface, byKey, canonicalKeyFor, cancellationToken);
            }
            catch (DbUpdateException ex) when (attempt < maxAttempts)
            {
                // Without detaching, the reload would return the same tracked instances with this
                // attempt's edits still applied, and entities added in the failed attempt would be
                // inserted again.
                DetachTrackedInsights();
                _logger.LogWarning(
                    ex,
                    "Конкурентный upsert находок для ProcessMap {MapId} " +
                    "(source={Source}) — ретрай {Attempt}",
                    processMapId, source, attempt);
            }
        }
    }

    private async Task<FindingUpsertResult> ApplyAndSaveAsync(
        Guid processMapId,
        Guid discoveryContextId,
        string? processName,
        string source,
        string surface,
        IReadOnlyDictionary<string, FindingNarration> byKey,
        Func<string, string, string>? canonicalKeyFor,
        CancellationToken cancellationToken)
    {
        // Loads rows of every source, so a key held by another source matches too, and the update
        // below moves that row to this source.
        var existing = await _dbContext.PigInsights
            .Where(insight => insight.ProcessMapId == processMapId)
            .ToListAsync(cancellationToken);

        // Одна строка на ключ: копии одного ключа могут встречаться несколько
        // раз, и ToDictionary по всей истории падал бы на дубликатах.
        var existingByKey = existing
            .GroupBy(insight => insight.FindingKey)
            .Select(group => group.First())
            .ToDictionary(insight => insight.FindingKey);

        // Миграция ключей. ОДНА каноническая находка на категорию — не слоты
        // под устаревшими ключами, которые никогда не замещались бы.
        // Встреча канонического ключа, которого ещё нет, → UPDATE существующей
        // строки с переименованием ключа. Без callback индекс пуст.
        var canonicalIndex = BuildCanonicalIndex(
            existing, existingByKey, source, canonicalKeyFor);

        var businessProcessId = await _dbContext.PigProcessMaps
            .Where(map => map.Id == processMapId)
            .Select(map => map.BusinessProcessId)
            .FirstOrDefaultAsync(cancellationToken);

        var suppressions = await _suppression.GetActiveRulesAsync(
            businessProcessId, cancellationToken);
        var upserted = new List<PigInsight>();
        var newInsights = 0;
        var updatedInsights = 0;
        var resolvedInsights = 0;
        var now = DateTime.UtcNow;

        foreach (var (findingKey, narration) in byKey)
        {
            // An exact key match wins, and the alias index is used only for keys no row holds yet.
            // The rename happens before the resolve pass below, so the old row then carries a key
            // present in byKey and stays Active instead of being resolved.
            if (!existingByKey.TryGetValue(findingKey, out var insight)
                && canonicalIndex.TryGetValue(findingKey, out insight))
            {
                insight.FindingKey = findingKey; // alias migration: key rename
            }
            // Matching is skipped when the process has no active rules.
            var suppression = suppressions.Count == 0
                ? null
                : _suppression.Match(
                    narration.FindingKey, narration.Category,
                    narration.RelatedEntityId, suppressions);

            // The effective severity is what gets compared and stored. A finding that a rule
            // lowers therefore compares equal from run to run instead of writing a snapshot every
            // time.
            var severity = suppression?.Action == SuppressionAction.LowerSeverity
                ? InsightSuppressionService.LowerSeverityLevel(narration.Severity)
                : narration.Severity;

            // Only RestoreBaseline records the rule; any other outcome clears a rule id stored
            // earlier.
            var suppressedByRuleId = suppression?.Action == SuppressionAction.RestoreBaseline
                ? suppression.Id
                : (Guid?)null;

            if (suppression is not null)
            {
                // Counted once per matched finding, so one rule matching three findings adds 3 in
                // a run.
                suppression.TimesApplied += 1;
            }

            if (insight is not null)
            {
                // Must be read before the assignments below overwrite these fields. A Resolved row
                // that comes back counts as changed through Status, so its reactivation gets a
                // snapshot.
                var materiallyChanged =
                    insight.Status != InsightStatuses.Active ||
                    insight.Title != narration.Title ||
                    insight.Description != narration.Description ||
                    insight.Severity != severity;

                insight.DiscoveryContextId = discoveryContextId;
                insight.Source = source;
                // Переназначение при каждом прогоне этого же источника:
                // классификация детерминирована источником.
                insight.Surface = surface;
                insight.Category = narration.Category;
                insight.Severity = severity;
                insight.Title = narration.Title;
                insight.Description = narration.Description;
                insight.Recommendations = narration.Recommendations;
                insight.RelatedEntityId = narration.RelatedEntityId;
                // A null from this run keeps the stored value instead of clearing it.
                insight.EvidenceJson = narration.EvidenceJson ?? insight.EvidenceJson;
                insight.Confidence = narration.Confidence ?? insight.Confidence;
                insight.ProcessName = processName ?? insight.ProcessName;
                insight.LastSeenAt = now;
                // Counts the runs in which the key was seen; it is not reset when the finding is
                // resolved.
                insight.OccurrenceCount += 1;
                insight.Status = InsightStatuses.Active;
                // A dismissed finding is shown again as soon as a run reports it.
                insight.IsDismissed = false;
                insight.SuppressedByRuleId = suppressedByRuleId;
                upserted.Add(insight);

                // Counts every matched row, including ones with no material change.
                updatedInsights++;

                // Snapshot — история изменений. Пишем ТОЛЬКО при реальном
                // изменении значимых полей, иначе каждый прогон создавал бы
                // неотличимую от предыдущей строку, а история дублировалась бы.
                if (materiallyChanged
                    && findingKey != "system:analysis-unavailable")
                {
                    AddSnapshot(insight, businessProcessId, discoveryContextId, now);
                }
            }
            else
            {
                var newInsight = new PigInsight
                {
                    ProcessMapId = processMapId,
                    DiscoveryContextId = discoveryContextId,
                    FindingKey = findingKey,
                    Source = source,
                    Surface = surface,
                    Category = narration.Category,
                    Severity = severity,
                    Title = narration.Title,
                    Description = narration.Description,
                    Recommendations = narration.Recommendations,
                    RelatedEntityId = narration.RelatedEntityId,
                    EvidenceJson = narration.EvidenceJson,
                    Confidence = narration.Confidence,
                    ProcessName = processName,
                    Status = InsightStatuses.Active,
                    CreatedAt = now,
                    LastSeenAt = now,
                    OccurrenceCount = 1,
                    SuppressedByRuleId = suppressedByRuleId
                };

                _dbContext.PigInsights.Add(newInsight);
                upserted.Add(newInsight);
                newInsights++;

                // Снапшот для новой находки — пишем ВСЕГДА, даже если она
                // подавлена правилом RestoreBaseline, иначе история находки
                // начиналась бы пустой. Системную находку о недоступности
                // анализа в историю не пишем.
                if (findingKey != "system:analysis-unavailable")
                {
                    AddSnapshot(newInsight, businessProcessId, discoveryContextId, now);
                }
            }
        }

        // Resolve: вопросы из этого source, не вернувшиеся в текущем запуске.
        // Снапшот пишется ТОЛЬКО при фактическом переходе Active → Resolved,
        // иначе повторные прогоны дублировали бы исчезнувшие строки.
        foreach (var insight in existing)
        {
            // Tests byKey, not the rows updated, so a second row sharing an incoming key is
            // neither updated nor resolved. Rows added in this run are not in existing.
            if (insight.Source == source
                && insight.Status == InsightStatuses.Active
                && !byKey.ContainsKey(insight.FindingKey))
            {
                insight.Status = InsightStatuses.Resolved;
                insight.LastSeenAt = now;
                resolvedInsights++;

                if (insight.FindingKey != "system:analysis-unavailable")
                {
                    AddSnapshot(insight, businessProcessId, discoveryContextId, now);
                }
            }
        }

        // One save commits updates, inserts, snapshots and rule counters together. A
        // DbUpdateException here is what UpsertAsync retries.
        await _dbContext.SaveChangesAsync(cancellationToken);

        return new FindingUpsertResult(upserted, newInsights, updatedInsights, resolvedInsights);
    }

    /// <summary>
    /// Maps each canonical key that is not yet in use to the existing finding
    /// of this source whose current key differs from it, so the finding is
    /// renamed instead of being resolved and recreated.
    /// </summary>
    private static Dictionary<string, PigInsight> BuildCanonicalIndex(
        List<PigInsight> existing,
        Dictionary<string, PigInsight> existingByKey,
        string source,
        Func<string, string, string>? canonicalKeyFor)
    {
        var index = new Dictionary<string, PigInsight>(StringComparer.Ordinal);

        if (canonicalKeyFor is null)
        {
            return index;
        }

        foreach (var insight in existing)
        {
            if (insight.Source != source
                || insight.FindingKey == "system:analysis-unavailable")
            {
                // системная находка под алиас не попадает
                continue;
            }

            var canonicalKey = canonicalKeyFor(insight.Category, insight.RelatedEntityId);

            // Never renames onto a key that any row already holds, whatever its source, since that
            // would leave two rows with one key.
            if (canonicalKey != insight.FindingKey
                && !existingByKey.ContainsKey(canonicalKey))
            {
                // When several rows map to one canonical key, the first in load order is renamed.
                // The others keep their old keys and, being absent from this run, are resolved.
                index.TryAdd(canonicalKey, insight);
            }
        }

        return index;
    }

    private void AddSnapshot(
        PigInsight finding,
        Guid businessProcessId,
        Guid discoveryContextId,
        DateTime runAt)
    {
        _dbContext.PigInsightSnapshots.Add(new PigInsightSnapshot
        {
            InsightId = finding.Id,
            BusinessProcessId = businessProcessId,
            ProcessMapId = finding.ProcessMapId,
            DiscoveryContextId = discoveryContextId,
            RunAt = runAt,
            StatusAtRun = finding.Status,
            OccurrenceCountAtRun = finding.OccurrenceCount,
            FindingKey = finding.FindingKey,
            Category = finding.Category,
            // Снимок хранит поверхность строки — иначе история перепутала бы
            // находки карты и процесса.
            Surface = finding.Surface,
            Severity = finding.Severity,
            Title = finding.Title,
            Description = finding.Description,
            Recommendations = finding.Recommendations,
            RelatedEntityId = finding.RelatedEntityId,
            EvidenceJson = finding.EvidenceJson,
            Confidence = finding.Confidence
        });
    }

    /// <summary>
    /// Detaches this service's own tracked discovery entities
    /// (findings, snapshots and suppression rules).
    /// </summary>
    private void DetachTrackedInsights()
    {
        foreach (var entry in _dbContext.ChangeTracker.Entries<PigInsight>().ToList())
        {
            entry.State = EntityState.Detached;
        }

        foreach (var entry in _dbContext.ChangeTracker.Entries<PigInsightSnapshot>().ToList())
        {
            entry.State = EntityState.Detached;
        }

        foreach (var entry in _dbContext.ChangeTracker.Entries<InsightSuppressionRule>().ToList())
        {
            entry.State = EntityState.Detached;
        }
    }
}
