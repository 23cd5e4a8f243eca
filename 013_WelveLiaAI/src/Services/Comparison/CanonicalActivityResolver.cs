/*
 * Maps activity names from one business process onto canonical activities stored per process, and
 * saves each source-to-canonical link so later calls reuse it. Both public entry points clean
 * their input and pass it to a retry wrapper, tagged with a source kind ("discovered" or
 * "bpmn-node"); BPMN input also carries an optional path per name. A single pass tries, in order,
 * a stored mapping, an exact canonical name, a fuzzy match from IEntityResolutionService, and
 * finally a new canonical. All new rows are written by one SaveChangesAsync call; on a
 * DbUpdateException the pending inserts are detached and the pass runs once more.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.Mining.Abstractions;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Comparison;

/// <summary>
/// Разрешение активностей в каноны одного бизнес-процесса — 1:1 (точное имя), fuzzy
/// (сопоставление с существующими канонами процесса), остаток — новый канон. Маппинг «источник→канон»
/// сохраняется и при повторном вызове берётся из базы — разрешаются только ещё неразрешённые имена.
/// При конфликте уникальности добавленные записи отсоединяются и резолюция повторяется.
/// </summary>
public sealed class CanonicalActivityResolver
{
    private readonly AiDbContext _dbContext;
    private readonly IEntityResolutionService _entityResolutionService;
    private readonly ILogger<CanonicalActivityResolver> _logger;

    /// <summary>
    /// Fuzzy matches below this confidence are ignored, so a 0.80 match yields a new canonical
    /// while a 0.85 match merges into the existing one.
    /// </summary>
    private const double CanonicalMergeThreshold = 0.82;
    /// <summary>
    /// Total number of passes, so a save conflict is retried exactly once.
    /// </summary>
    private const int MaxResolveAttempts = 2;

    public CanonicalActivityResolver(
        AiDbContext dbContext,
        IEntityResolutionService entityResolutionService,
        ILogger<CanonicalActivityResolver> logger)
    {
        _dbContext = dbContext;
        _entityResolutionService = entityResolutionService;
        _logger = logger;
    }

    /// <summary>Обнаруженные названия активностей → имя-канон по каждому названию.</summary>
    public async Task<IReadOnlyDictionary<string, string>> ResolveAsync(
        Guid businessProcessId,
        IReadOnlyList<string> activityNames,
        CancellationToken cancellationToken)
    {
        // Blank names are dropped and duplicates are collapsed with the default string comparison,
        // so "A" and "a" stay separate entries.
        var distinctNames = activityNames.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct().ToList();
        // Empty input returns an empty map without touching the database.
        if (distinctNames.Count == 0)
        {
            return new Dictionary<string, string>();
        }

        return await ResolveWithRetryAsync(businessProcessId, distinctNames, "discovered", null, cancellationToken);
    }

    /// <summary>
    /// Активности узлов BPMN-модели → имя-канон по каждому названию.
    /// Ключ — имя активности, значение — его иерархический путь или null.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> ResolveBpmnActivitiesAsync(
        Guid businessProcessId,
        IReadOnlyList<(string Name, IReadOnlyList<string>? Path)> activities,
        CancellationToken cancellationToken)
    {
        // When a name repeats in the input, only the first path seen for it is kept.
        var pathByName = new Dictionary<string, IReadOnlyList<string>?>();
        foreach (var (name, path) in activities)
        {
            if (!string.IsNullOrWhiteSpace(name) && !pathByName.ContainsKey(name))
            {
                pathByName[name] = path;
            }
        }

        if (pathByName.Count == 0)
        {
            return new Dictionary<string, string>();
        }

        return await ResolveWithRetryAsync(businessProcessId, pathByName.Keys.ToList(), "bpmn-node", pathByName, cancellationToken);
    }

    private async Task<IReadOnlyDictionary<string, string>> ResolveWithRetryAsync(
        Guid businessProcessId,
        IReadOnlyList<string> distinctNames,
        string sourceKind,
        IReadOnlyDictionary<string, IReadOnlyList<string>?>? pathByName,
        CancellationToken cancellationToken)
    {
        // Attempt 1 catches DbUpdateException; on attempt 2 the filter is false, so the exception
        // reaches the caller.
        for (var attempt = 1; attempt <= MaxResolveAttempts; attempt++)
        {
            try
            {
                return await ResolveOnceAsync(businessProcessId, distinctNames, sourceKind, pathByName, cancellationToken);
            }
            catch (DbUpdateException) when (attempt < MaxResolveAttempts)
            {
                // Detaching the unsaved inserts keeps the next pass from saving them again; that
                // pass reloads canonicals and mappings, so rows written meanwhile by another
                // caller are found by a stored mapping or by exact name.
                foreach (var entry in _dbContext.ChangeTracker.Entries()
                             .Where(entry => (entry.Entity is CanonicalActivity or ActivityMapping)
                                             && entry.State == EntityState.Added).ToList())
                {
                    entry.State = EntityState.Detached;
                }

                _logger.LogWarning("CanonicalActivityResolver: конфликт уникальности, повтор {Attempt}", attempt + 1);
            }
        }

        throw new InvalidOperationException("CanonicalActivityResolver: не удалось разрешить активности после повторов");
    }

    private async Task<IReadOnlyDictionary<string, string>> ResolveOnceAsync(
        Guid businessProcessId,
        IReadOnlyList<string> distinctNames,
        string sourceKind,
        IReadOnlyDictionary<string, IReadOnlyList<string>?>? pathByName,
        CancellationToken cancellationToken)
    {
        // Canonicals are scoped to the business process and shared by both source kinds, while the
        // mappings below are scoped to both process and kind.
        var existingCanonicals = await _dbContext.CanonicalActivities
            .Where(activity => activity.BusinessProcessId == businessProcessId)
            .ToListAsync(cancellationToken);
        var canonicalById = existingCanonicals.ToDictionary(activity => activity.Id);
        // ToDictionary throws if two canonicals of the process share a name, so canonical names
        // must be unique per process.
        var canonicalByName = existingCanonicals
            .ToDictionary(activity => activity.CanonicalName, activity => activity);

        var existingMappings = await _dbContext.ActivityMappings
            .Where(mapping => mapping.BusinessProcessId == businessProcessId && mapping.SourceKind == sourceKind)
            .ToListAsync(cancellationToken);
        // Likewise, each source name must have only one mapping within a process and kind, or
        // ToDictionary throws.
        var mappingBySource = existingMappings
            .ToDictionary(mapping => mapping.SourceActivityName, mapping => mapping.CanonicalActivityId);

        // One timestamp is shared by every row created in this pass.
        var now = DateTime.UtcNow;
        var result = new Dictionary<string, string>();
        var newMappings = new List<ActivityMapping>();
        var unresolved = new List<string>();

        foreach (var name in distinctNames)
        {
            // A mapping whose canonical is not among this process's canonicals counts as
            // unresolved and goes through the later steps.
            if (mappingBySource.TryGetValue(name, out var canonicalId) && canonicalById.TryGetValue(canonicalId, out var canonical))
            {
                result[name] = canonical.CanonicalName;
            }
            else
            {
                unresolved.Add(name);
            }
        }

        // 1:1 — сырьё уже совпадает с каноном (в пределах этой сессии канонов)
        var stillUnresolved = new List<string>();
        foreach (var name in unresolved)
        {
            if (canonicalByName.TryGetValue(name, out var directMatch))
            {
                EnsureCanonicalPath(directMatch, name, pathByName);
                // Exact matches are recorded with confidence 1, so the next call finds them in the
                // mapping step.
                newMappings.Add(NewMapping(businessProcessId, sourceKind, name, directMatch.Id, 1, now));
                result[name] = directMatch.CanonicalName;
            }
            else
            {
                stillUnresolved.Add(name);
            }
        }

        // fuzzy к канонам процесса
        var matchedFuzzy = new HashSet<string>();
        // Only canonicals that existed before this pass are candidates, so names created as new
        // canonicals below cannot absorb other names from the same call.
        if (stillUnresolved.Count > 0 && existingCanonicals.Count > 0)
        {
            var candidates = existingCanonicals
                .Select(activity => new ProcessStepRef(activity.CanonicalName, activity.Id))
                .ToList();
            var matched = await _entityResolutionService.ResolveEntitiesAsync(stillUnresolved, candidates, cancellationToken);
            foreach (var match in matched.Where(candidate => candidate.Confidence >= CanonicalMergeThreshold))
            {
                // A match pointing to an id outside this process's canonicals is skipped, and its
                // name falls through to a new canonical.
                if (!canonicalById.TryGetValue(match.MapStepNodeId, out var target))
                {
                    continue;
                }

                EnsureCanonicalPath(target, match.MiningActivity, pathByName);
                // The mapping keeps the service's confidence, for example 0.9, rather than 1.
                newMappings.Add(NewMapping(businessProcessId, sourceKind, match.MiningActivity, target.Id, match.Confidence, now));
                result[match.MiningActivity] = target.CanonicalName;
                matchedFuzzy.Add(match.MiningActivity);
            }
        }

        // остаток — новые каноны (имя на первый приход остаётся именем)
        foreach (var name in stillUnresolved.Where(name => !matchedFuzzy.Contains(name)))
        {
            // Each leftover name becomes its own canonical, with its hierarchy path when the BPMN
            // caller supplied one; with canonical "Approve" present, the inputs "Approve",
            // "Approve order" (a 0.9 match) and an unmatched "Ship" resolve to "Approve",
            // "Approve" and a new "Ship".
            var canonical = new CanonicalActivity
            {
                Id = Guid.NewGuid(),
                BusinessProcessId = businessProcessId,
                CanonicalName = name,
                HierarchyPathJson = SerializePath(name, pathByName),
                CreatedAt = now
            };
            _dbContext.CanonicalActivities.Add(canonical);
            newMappings.Add(NewMapping(businessProcessId, sourceKind, name, canonical.Id, 1, now));
            result[name] = name;
        }

        _dbContext.ActivityMappings.AddRange(newMappings);
        // One save covers the new canonicals, the new mappings and any paths filled in by
        // EnsureCanonicalPath on tracked canonicals; a unique-key conflict here is what the retry
        // wrapper handles.
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "CanonicalActivityResolver: businessProcess {BusinessProcessId}, kind={SourceKind} — {Total} активностей, {Fuzzy} нечётких слияний",
            businessProcessId, sourceKind, distinctNames.Count, matchedFuzzy.Count);

        return result;
    }

    private static void EnsureCanonicalPath(
        CanonicalActivity canonical,
        string sourceName,
        IReadOnlyDictionary<string, IReadOnlyList<string>?>? pathByName)
    {
        // Only BPMN calls carry paths, and an existing path is never overwritten, so the first
        // path written for a canonical stays.
        if (pathByName == null || canonical.HierarchyPathJson != null)
        {
            return;
        }

        // A null path leaves the canonical unchanged.
        if (pathByName.TryGetValue(sourceName, out var path) && path != null)
        {
            canonical.HierarchyPathJson = JsonSerializer.Serialize(path);
        }
    }

    private static string? SerializePath(string sourceName, IReadOnlyDictionary<string, IReadOnlyList<string>?>? pathByName)
    {
        if (pathByName == null || !pathByName.TryGetValue(sourceName, out var path) || path == null)
        {
            return null;
        }

        return JsonSerializer.Serialize(path);
    }

    /// <summary>
    /// Every mapping created here has IsManualOverride false and the same created and updated time.
    /// </summary>
    private static ActivityMapping NewMapping(Guid businessProcessId, string sourceKind, string sourceName, Guid canonicalId, double confidence, DateTime now) => new()
    {
        Id = Guid.NewGuid(),
        BusinessProcessId = businessProcessId,
        SourceKind = sourceKind,
        SourceActivityName = sourceName,
        CanonicalActivityId = canonicalId,
        Confidence = confidence,
        IsManualOverride = false,
        CreatedAt = now,
        UpdatedAt = now
    };
}
