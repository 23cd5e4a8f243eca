/*
 * Compares a start and an end set of action counters and splits the result into per-counter usage
 * deltas and start counters missing from the end set. Counters are matched on client id, user hash
 * and action name. Calculate builds both arrays once, while Anomalies filters out the negative
 * deltas again on every read.
 */
using WelveLia.Domain.Core.Telemetry.Entities;

namespace WelveLia.Domain.Core.Telemetry;

public sealed record UserActionsQuarterDelta {
    public UserActionsQuarterDelta(UserActionQuarterUsage[] Usages, UserActionCounter[] Discrepancies) {
        this.Usages = Usages;
        this.Discrepancies = Discrepancies;
    }

    public UserActionQuarterUsage[] Usages { get; init; }
    public UserActionCounter[] Discrepancies { get; init; }
    /// <summary>
    /// A negative delta means the end count fell below the start count; for example, start 10 and
    /// end 7 gives −3.
    /// </summary>
    public UserActionQuarterUsage[] Anomalies => [..Usages.Where(usage => usage.Count < 0)];

    public static UserActionsQuarterDelta Calculate(IEnumerable<UserActionCounter> start, IEnumerable<UserActionCounter> end) {
        ArgumentNullException.ThrowIfNull(start, nameof(start));
        ArgumentNullException.ThrowIfNull(end, nameof(end));

        // ToDictionary throws if the start set holds two counters with the same key. The end set
        // may repeat a key, and each copy then yields its own usage.
        var beginning = start.ToDictionary(KeyOf);
        var endKeys = new HashSet<CounterKey>();
        var usages = new List<UserActionQuarterUsage>();
        foreach (var entry in end) {
            var key = KeyOf(entry);
            endKeys.Add(key);

            var beginnings = beginning.TryGetValue(key, out var beginningCounter) ? beginningCounter.Count : 0ul;
            // Both casts sit inside checked, so a count above long.MaxValue throws
            // OverflowException. A key absent at start counts from 0, so an end count of 5 gives a
            // delta of 5.
            var delta = checked((long)entry.Count - (long)beginnings);
            // Counters whose count did not change produce no usage entry.
            if (delta != 0) {
                usages.Add(new UserActionQuarterUsage(entry.ClientId, entry.UserHash, entry.ActionName, delta, entry.UpdatedOn));
            }
        }

        // Counters present at start but absent from the end set are returned unchanged as
        // discrepancies.
        var discrepancies = beginning.Where(pair => !endKeys.Contains(pair.Key)).Select(pair => pair.Value).ToArray();

        return new UserActionsQuarterDelta(usages.ToArray(), discrepancies);
    }

    public void Deconstruct(out UserActionQuarterUsage[] Usages, out UserActionCounter[] Discrepancies) {
        Usages = this.Usages;
        Discrepancies = this.Discrepancies;
    }

    private readonly record struct CounterKey(string ClientId, string UserHash, string ActionName);

    private static CounterKey KeyOf(UserActionCounter counter)
        => new(counter.ClientId, counter.UserHash, counter.ActionName);
}
