/*
 * Holds mutable state for one discovery run: its identity and status fields, a concurrent keyed
 * store for intermediate results, a signal counter, per-module results, reached milestones and a
 * gate that lets one caller persist at a time.
 */
using System.Collections.Concurrent;
using WelveLia.AI.Models.Discovery;

namespace WelveLia.AI.Services.Discovery;

public sealed class DiscoveryContext
{
    /// <summary>
    /// Values of any type are stored under string keys. The typed accessors below read them back.
    /// </summary>
    private readonly ConcurrentDictionary<string, object?> _results = new();

    private int _signalCount;

    public int SignalCount => _signalCount;

    /// <summary>
    /// Interlocked keeps concurrent increments from being lost.
    /// </summary>
    public void CountSignal() => Interlocked.Increment(ref _signalCount);

    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid BusinessProcessId { get; init; }
    public Guid? MapId { get; init; }
    public DiscoveryStatus Status { get; set; }
    public string? LastCompletedSignal { get; set; }
    public string? Error { get; set; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime? CompletedAt { get; set; }
    public string? ProcessName { get; init; }
    public string? DataSourceType { get; init; }
    public Guid? TriggeredByUserId { get; init; }
    public DiscoveryTriggerSource TriggerSource { get; init; }

    public void Set<T>(string key, T value) => _results[key] = value;

    /// <summary>
    /// Returns null when the key is missing or the stored value is not a T.
    /// </summary>
    public T? Get<T>(string key) where T : class =>
        _results.TryGetValue(key, out var value) ? value as T : null;

    /// <summary>
    /// A missing key gives default(T). A stored null, or a value of another type, throws on the
    /// cast.
    /// </summary>
    public T GetValueOrDefault<T>(string key) where T : struct =>
        _results.TryGetValue(key, out var value) ? (T)value! : default;

    public bool Has(string key) => _results.ContainsKey(key);

    public bool Remove(string key) => _results.TryRemove(key, out _);

    public ConcurrentDictionary<string, DiscoveryModuleResult> ModuleResults { get; } = new(StringComparer.Ordinal);
    public HashSet<string> ReachedMilestones { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// With an initial and maximum count of 1, only one holder can pass at a time.
    /// </summary>
    public SemaphoreSlim PersistGate { get; } = new(1, 1);
}
