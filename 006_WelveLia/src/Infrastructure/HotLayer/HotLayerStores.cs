using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Caching.Distributed;
using WelveLia.Application.DTOs.Common.Converters;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Domain.ProcessModeling.Interfaces;

namespace WelveLia.Infrastructure.HotLayer;

/// <summary>
/// Hot-layer events of each map branch kept as one ordered list. Positions are increasing tick
/// numbers (19 digits, so they also sort as text); writes go one at a time.
/// </summary>
public abstract class ListHotLayerStore : IHotLayerStore
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    protected abstract Task<List<HotLayerEvent>?> ReadAsync(Guid aggregateId, Guid branchId, CancellationToken ct);

    /// <summary>Stores the branch's list; an empty list removes the branch.</summary>
    protected abstract Task WriteAsync(Guid aggregateId, Guid branchId, List<HotLayerEvent> events, CancellationToken ct);

    protected abstract Task<IReadOnlyList<(Guid aggregateId, Guid branchId)>> KeysAsync(CancellationToken ct);

    public abstract Task<bool> IsHealthyAsync(CancellationToken ct = default);

    private static long Pos(string position) => long.Parse(position);

    public Task<HotLayerAppendResult> AppendAsync(Guid aggregateId, Guid branchId, DomainEvent @event, CancellationToken ct = default)
        => AppendBatchAsync(aggregateId, branchId, [@event], ct);

    public async Task<HotLayerAppendResult> AppendBatchAsync(Guid aggregateId, Guid branchId, IEnumerable<DomainEvent> events, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var list = await ReadAsync(aggregateId, branchId, ct) ?? [];
            var last = list.Count > 0 ? Pos(list[^1].Position) : 0;
            var count = 0;
            foreach (var e in events)
            {
                last = Math.Max(last + 1, DateTimeOffset.UtcNow.UtcTicks);
                list.Add(new HotLayerEvent { Position = last.ToString("D19"), Event = e });
                count++;
            }
            await WriteAsync(aggregateId, branchId, list, ct);
            return HotLayerAppendResult.Ok(last.ToString("D19"), count);
        }
        finally { _gate.Release(); }
    }

    public async Task<IReadOnlyList<HotLayerEvent>> LoadEventsAsync(Guid aggregateId, Guid branchId, string? fromPosition = null, CancellationToken ct = default)
    {
        var list = await ReadAsync(aggregateId, branchId, ct) ?? [];
        return fromPosition == null ? list : list.Where(e => Pos(e.Position) > Pos(fromPosition)).ToList();
    }

    public async Task<long> GetEventCountAsync(Guid aggregateId, Guid branchId, CancellationToken ct = default)
        => (await ReadAsync(aggregateId, branchId, ct))?.Count ?? 0;

    public async Task ClearAsync(Guid aggregateId, Guid branchId, string? upToPosition = null, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var list = await ReadAsync(aggregateId, branchId, ct) ?? [];
            await WriteAsync(aggregateId, branchId,
                upToPosition == null ? [] : list.Where(e => Pos(e.Position) > Pos(upToPosition)).ToList(), ct);
        }
        finally { _gate.Release(); }
    }

    public async Task<bool> HasEventsAsync(Guid aggregateId, Guid branchId, CancellationToken ct = default)
        => await GetEventCountAsync(aggregateId, branchId, ct) > 0;

    public async Task<IReadOnlySet<(Guid aggregateId, Guid branchId)>> GetPendingAggregatesAsync(
        IReadOnlyCollection<(Guid aggregateId, Guid branchId)> keys, CancellationToken ct = default)
        => (await KeysAsync(ct)).Intersect(keys).ToHashSet();

    public Task<IReadOnlyList<(Guid aggregateId, Guid branchId)>> GetActiveAggregatesAsync(CancellationToken ct = default)
        => KeysAsync(ct);
}

/// <summary>The fallback: this process's memory only, gone after a restart.</summary>
public sealed class InMemoryHotLayerStore : ListHotLayerStore
{
    private readonly ConcurrentDictionary<(Guid, Guid), List<HotLayerEvent>> _events = new();

    protected override Task<List<HotLayerEvent>?> ReadAsync(Guid aggregateId, Guid branchId, CancellationToken ct)
        => Task.FromResult(_events.TryGetValue((aggregateId, branchId), out var list) ? list.ToList() : null);

    protected override Task WriteAsync(Guid aggregateId, Guid branchId, List<HotLayerEvent> events, CancellationToken ct)
    {
        if (events.Count == 0) _events.TryRemove((aggregateId, branchId), out _);
        else _events[(aggregateId, branchId)] = events;
        return Task.CompletedTask;
    }

    protected override Task<IReadOnlyList<(Guid aggregateId, Guid branchId)>> KeysAsync(CancellationToken ct)
        => Task.FromResult<IReadOnlyList<(Guid, Guid)>>(_events.Keys.ToList());

    public override Task<bool> IsHealthyAsync(CancellationToken ct = default) => Task.FromResult(true);
}

/// <summary>
/// The primary: the registered distributed cache (Redis in a cluster, else memory), one JSON entry
/// per branch plus an index entry of the branches that have events.
/// </summary>
public sealed class DistributedCacheHotLayerStore(IDistributedCache cache) : ListHotLayerStore
{
    private const string IndexKey = "hotlayer:index";
    private static readonly JsonSerializerOptions Json = new() { Converters = { new DomainEventConverter() } };

    private static string Key(Guid aggregateId, Guid branchId) => $"hotlayer:{aggregateId}:{branchId}";

    private async Task<T?> GetAsync<T>(string key, CancellationToken ct)
    {
        var bytes = await cache.GetAsync(key, ct);
        return bytes == null ? default : JsonSerializer.Deserialize<T>(bytes, Json);
    }

    protected override Task<List<HotLayerEvent>?> ReadAsync(Guid aggregateId, Guid branchId, CancellationToken ct)
        => GetAsync<List<HotLayerEvent>>(Key(aggregateId, branchId), ct);

    protected override async Task WriteAsync(Guid aggregateId, Guid branchId, List<HotLayerEvent> events, CancellationToken ct)
    {
        var index = await GetAsync<List<Guid[]>>(IndexKey, ct) ?? [];
        index.RemoveAll(k => k[0] == aggregateId && k[1] == branchId);
        if (events.Count == 0)
            await cache.RemoveAsync(Key(aggregateId, branchId), ct);
        else
        {
            await cache.SetAsync(Key(aggregateId, branchId), JsonSerializer.SerializeToUtf8Bytes(events, Json), ct);
            index.Add([aggregateId, branchId]);
        }
        await cache.SetAsync(IndexKey, JsonSerializer.SerializeToUtf8Bytes(index, Json), ct);
    }

    protected override async Task<IReadOnlyList<(Guid aggregateId, Guid branchId)>> KeysAsync(CancellationToken ct)
        => (await GetAsync<List<Guid[]>>(IndexKey, ct) ?? []).Select(k => (k[0], k[1])).ToList();

    public override async Task<bool> IsHealthyAsync(CancellationToken ct = default)
    {
        try { await cache.GetAsync(IndexKey, ct); return true; }
        catch { return false; }
    }
}
