/*
 * Holds projected event traces per scenario in process memory, keyed by a lowercase hex SHA-256 of
 * the context id joined with a canonical text form of the plan, so the same context and plan
 * always map to the same key. Materialize computes that key, stores the traces with a cached event
 * count, an expiry of now plus the TTL and a fresh sequence tick, then runs eviction. Get returns
 * traces only while unexpired and gives the entry a new tick, so recently read projections are
 * evicted last. Otherwise it removes the key and throws. Evict drops expired entries, then removes
 * the lowest-tick entries until both the count limit and the total event limit hold.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using WelveLia.Mining.Models;
namespace WelveLia.AI.Services.Intelligence.Scenario;

/// <summary>
/// Process-wide RAM-хранилище эфемерных проекций сценариев — парный слайс
/// <c>ProcessGeometryStore</c>. Материализация — на клике юзера,
/// НЕ в LLM-потоке: контракт LLM-выхода не меняется. Ключ —
/// self-validating hash (ScenarioId) от Context.Id, запечатанный в слепке
/// вывода; факт оспаривает — старая вкладка не перетирается.
/// </summary>
public sealed class ScenarioProjectionStore : IScenarioProjectionStore
{
    private readonly int _maxProjections;
    private readonly long _maxTotalEvents;
    private readonly ConcurrentDictionary<string, Entry> _store =
        new ConcurrentDictionary<string, Entry>();
    private readonly TimeSpan _ttl;
    private readonly object _evictLock = new object();
    /// <summary>
    /// Shared recency counter, advanced atomically by both Materialize and Get; a higher value
    /// means more recently written or read.
    /// </summary>
    private long _sequence;

    public ScenarioProjectionStore(
        TimeSpan? ttl = null,
        int maxProjections = 50,
        long maxTotalEvents = 2_000_000)
    {
        _maxProjections = maxProjections;
        _maxTotalEvents = maxTotalEvents;
        // A null TTL falls back to one hour.
        _ttl = ttl ?? TimeSpan.FromHours(1);
    }

    /// <summary>
    /// Ключ — Context.Id (включено в хеш: два Context с идентичным планом не
    /// делят проекцию) + детерминированный SHA-256 от канонической
    /// сериализации плана.
    /// </summary>
    public string ComputeId(Guid contextId, ScenarioPlan plan)
    {
        // The "N" format gives 32 hex digits without hyphens, and the "|" separates them from the
        // canonical plan text.
        var material =
            contextId.ToString("N") + "|" + Canonical(plan);
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        // The 32-byte digest becomes 64 lowercase hex characters.
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    public string Materialize(
        Guid contextId,
        ScenarioPlan plan,
        IReadOnlyList<EventTrace> projectedTraces)
    {
        var id = ComputeId(contextId, plan);
        var eventCount = projectedTraces.Sum(trace => trace.Events.Count);
        // The indexer replaces any entry already stored under this id, resetting its expiry and
        // tick.
        _store[id] = new Entry(
            projectedTraces,
            eventCount,
            DateTime.UtcNow + _ttl,
            Interlocked.Increment(ref _sequence));
        // If the new entry's events alone exceed the event limit, eviction removes it too, and Get
        // on the returned id then throws.
        Evict();
        return id;
    }

    public IReadOnlyList<EventTrace> Get(string scenarioId)
    {
        if (_store.TryGetValue(scenarioId, out var entry) &&
            DateTime.UtcNow <= entry.ExpiresAt)
        {
            // Sequence — монотонный recency-счётчик (свежесть = монотонность,
            // НЕ часы): чтение переносит проекцию в хвост очереди
            // вытеснения.
            _store.TryUpdate(
                scenarioId,
                entry with { Sequence = Interlocked.Increment(ref _sequence) },
                entry);
            return entry.Traces;
        }

        // This is reached for both a missing key and an expired one; removing a missing key does
        // nothing.
        _store.TryRemove(scenarioId, out _);
        throw new ScenarioProjectionExpiredException();
    }

    private void Evict()
    {
        lock (_evictLock)
        {
            var now = DateTime.UtcNow;
            // ConcurrentDictionary allows removal while it is being enumerated.
            foreach (var pair in _store)
            {
                if (now > pair.Value.ExpiresAt)
                {
                    _store.TryRemove(pair.Key, out _);
                }
            }

            // The sum is recomputed on each pass from cached counts. For example, with the default
            // limit of 50, a 51st entry causes exactly one removal by count.
            while (_store.Count > _maxProjections ||
                   _store.Values.Sum(entry => (long)entry.EventCount) >
                   _maxTotalEvents)
            {
                var oldest = _store
                    .OrderBy(pair => pair.Value.Sequence)
                    .Select(pair => pair.Key)
                    .FirstOrDefault();
                // Null only when the store is empty, for example when a limit is zero or negative.
                if (oldest is null)
                {
                    return;
                }

                _store.TryRemove(oldest, out _);
            }
        }
    }

    /// <summary>
    /// Each step becomes one line ended by '\n', so the order of steps changes the resulting id.
    /// </summary>
    private static string Canonical(ScenarioPlan plan)
    {
        var builder = new StringBuilder();
        foreach (var step in plan.Steps)
        {
            switch (step)
            {
                case InsertSequenceStep insert:
                    builder.Append("I|")
                        .Append(insert.FromActivity).Append('|')
                        .Append(insert.ToActivity).Append('|')
                        .Append(insert.FromDateUtc
                            ?.ToUniversalTime()
                            .ToString(
                                "O",
                                System.Globalization.CultureInfo.InvariantCulture) ?? "")
                        .Append('|')
                        .Append(string.Join(";", insert.NewSteps.Select(
                            (NewStep newStep) => string.Join("~",
                                [
                                    newStep.Name,
                                    newStep.DurationMinHours.ToString(
                                        "R",
                                        System.Globalization.CultureInfo.InvariantCulture),
                                    newStep.DurationModeHours.ToString(
                                        "R",
                                        System.Globalization.CultureInfo.InvariantCulture),
                                    newStep.DurationMaxHours.ToString(
                                        "R",
                                        System.Globalization.CultureInfo.InvariantCulture),
                                    (newStep.CatchRate ?? -1).ToString(
                                        "R",
                                        System.Globalization.CultureInfo.InvariantCulture),
                                    newStep.ReworkLoopActivity ?? "",
                                ]))));
                    break;
                case ExcludeActivityStep exclude:
                    builder.Append("E|").Append(exclude.Activity);
                    break;
                default:
                    // An unknown step type makes ComputeId, and therefore Materialize, fail.
                    throw new InvalidOperationException(
                        "Канонизация не знает тип шага: " + step.GetType().Name);
            }

            builder.Append('\n');
        }

        return builder.ToString();
    }

    private sealed record Entry(
        IReadOnlyList<EventTrace> Traces,
        // Число событий кэшируется: лимит памяти оценивается на каждом
        // Materialize без пересчёта по всем трассам всех проекций
        // под evict-lock.
        int EventCount,
        DateTime ExpiresAt,
        // Монотонный recency-тик.
        long Sequence);
}
