/*
 * Wraps a primary and a fallback hot layer event store behind a circuit breaker. Each operation
 * picks a store through GetActiveStore and then reports the outcome to RecordSuccess or
 * RecordFailure, which move the shared state between Closed, Open and HalfOpen under one lock.
 * While Open, calls go to the fallback until ResetTimeout has passed since the latest failure;
 * then the primary is tried again in HalfOpen, and the next success closes the circuit while the
 * next failure reopens it. A call that throws on the primary is retried once on the fallback when
 * fallback is enabled.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Domain.ProcessModeling.Interfaces;

namespace WelveLia.Infrastructure.HotLayer;

/// <summary>
/// Provides resilient hot layer storage with automatic fallback support.
/// </summary>
public class ResilientHotLayerStore : IHotLayerStore
{
    private readonly IHotLayerStore _primary;
    private readonly IHotLayerStore _fallback;
    private readonly CircuitBreakerOptions _circuitBreakerOptions;
    private readonly ILogger<ResilientHotLayerStore> _logger;
    /// <summary>
    /// Used only by AcceptCommandsAsync; without it that method throws InvalidOperationException.
    /// </summary>
    private readonly IServiceProvider? _services;

    /// <summary>
    /// Breaker state shared by all calls on this instance; every write to these fields happens
    /// under _lock.
    /// </summary>
    private CircuitState _state;
    private int _failureCount;
    private DateTimeOffset _lastFailure = DateTimeOffset.MinValue;
    private readonly object _lock = new();

    /// <summary>
    /// Initializes a new instance of <see cref="ResilientHotLayerStore"/>.
    /// </summary>
    public ResilientHotLayerStore(
        IHotLayerStore primary,
        IHotLayerStore fallback,
        CircuitBreakerOptions circuitBreakerOptions,
        ILogger<ResilientHotLayerStore> logger,
        IServiceProvider? services = null)
    {
        _services = services;
        _primary = primary;
        _fallback = fallback;
        _circuitBreakerOptions = circuitBreakerOptions;
        _logger = logger;
    }

    /// <summary>
    /// Applies a client's map commands to the draft branch through the map service (resolved from the
    /// scope at call time, since it takes this store), whose hot-layer path writes the events here;
    /// returns the new version and operation id.
    /// </summary>
    public Task<(long NewVersion, Guid OperationId)> AcceptCommandsAsync(Guid mapId, Guid branchId,
        IReadOnlyCollection<WelveLia.Application.Commands.Map.BaseMapCommand> commands, Guid userId, string role,
        string connectionId, CancellationToken ct)
    {
        _logger.LogDebug("Accepting {Count} commands from connection {ConnectionId}", commands.Count, connectionId);
        return (_services ?? throw new InvalidOperationException("No map application service."))
            .GetRequiredService<WelveLia.Services.ProcessModeling.Map.IMapApplicationService>().ApplyBatchChangesToDraftAsync(new(userId, null, role), mapId, branchId, commands, true, ct);
    }

    /// <summary>
    /// Chooses the store for one call. Open with the timeout elapsed moves to HalfOpen and returns
    /// the primary as a probe; Open within the timeout returns the fallback when enabled, else the
    /// primary. Example: with ResetTimeout 30s, a last failure 10s ago gives the fallback, and one
    /// 31s ago gives HalfOpen and the primary.
    /// </summary>
    private IHotLayerStore GetActiveStore()
    {
        lock (_lock)
        {
            if (_state == CircuitState.Open)
            {
                // Time is measured from the latest failure, and failures from the fallback are
                // recorded too, so they push the reset back.
                if (DateTimeOffset.UtcNow - _lastFailure > _circuitBreakerOptions.ResetTimeout)
                {
                    _state = CircuitState.HalfOpen;
                    _logger.LogInformation("Circuit breaker transitioning to Half-Open state");
                }
                else if (_fallback != null && _circuitBreakerOptions.EnableFallback)
                {
                    return _fallback;
                }
            }
            return _primary;
        }
    }

    /// <summary>
    /// While Closed, a success resets _failureCount. The threshold therefore counts consecutive
    /// failures: with a threshold of 5, five failures in a row open the circuit.
    /// </summary>
    private void RecordSuccess()
    {
        lock (_lock)
        {
            // A success in HalfOpen closes the circuit; a success while Open changes nothing, so
            // successes from the fallback never reset the count.
            if (_state == CircuitState.HalfOpen)
            {
                _state = CircuitState.Closed;
                _failureCount = 0;
                _logger.LogInformation("Circuit breaker closed - primary store recovered");
            }
            else if (_state == CircuitState.Closed)
            {
                _failureCount = 0;
            }
        }
    }

    /// <summary>
    /// Every failure increments the count and stamps _lastFailure, whichever store it came from and
    /// whatever the state. Closed opens once the count reaches FailureThreshold, and HalfOpen
    /// reopens on its first failure; the count is left as it is and is reset only by a success in
    /// Closed or HalfOpen.
    /// </summary>
    private void RecordFailure()
    {
        lock (_lock)
        {
            _failureCount++;
            _lastFailure = DateTimeOffset.UtcNow;

            // Example: with a threshold of 3 and a count of 2, one more failure makes 3 and opens
            // the circuit; while already Open, further failures only raise the count.
            if (_failureCount >= _circuitBreakerOptions.FailureThreshold && _state == CircuitState.Closed)
            {
                _state = CircuitState.Open;
                _logger.LogWarning("Circuit breaker opened after {FailureCount} failures - switching to fallback", _failureCount);
            }
            else if (_state == CircuitState.HalfOpen)
            {
                _state = CircuitState.Open;
                _logger.LogWarning("Circuit breaker reopened after failed recovery attempt");
            }
        }
    }

    /// <inheritdoc />
    public async Task<HotLayerAppendResult> AppendAsync(
        Guid aggregateId,
        Guid branchId,
        DomainEvent @event,
        CancellationToken ct = default)
    {
        var store = GetActiveStore();
        try
        {
            var result = await store.AppendAsync(aggregateId, branchId, @event, ct);
            // A result with Success false counts as a failure but is returned as it is, with no
            // fallback retry; only an exception triggers the retry.
            if (result.Success)
                RecordSuccess();
            else
                RecordFailure();
            return result;
        }
        catch (Exception ex)
        {
            // The failure is recorded before the retry, so this exception alone can open the
            // circuit; the retry's outcome is not recorded, and if the fallback throws, its
            // exception escapes to the caller.
            RecordFailure();
            _logger.LogError(ex, "Failed to append event to Hot Layer");

            // Try fallback if available and primary failed
            if (store == _primary && _fallback != null && _circuitBreakerOptions.EnableFallback)
            {
                _logger.LogWarning("Attempting fallback to secondary Hot Layer store");
                return await _fallback.AppendAsync(aggregateId, branchId, @event, ct);
            }

            // Without a fallback, the exception message is turned into a failed result instead of
            // being rethrown.
            return HotLayerAppendResult.Fail(ex.Message);
        }
    }

    /// <inheritdoc />
    public async Task<HotLayerAppendResult> AppendBatchAsync(
        Guid aggregateId,
        Guid branchId,
        IEnumerable<DomainEvent> events,
        CancellationToken ct = default)
    {
        var store = GetActiveStore();
        try
        {
            // Follows the same success, failure and fallback rules as AppendAsync, applied to the
            // whole batch.
            var result = await store.AppendBatchAsync(aggregateId, branchId, events, ct);
            if (result.Success)
                RecordSuccess();
            else
                RecordFailure();
            return result;
        }
        catch (Exception ex)
        {
            RecordFailure();
            _logger.LogError(ex, "Failed to append batch to Hot Layer");

            // Try fallback if available and primary failed
            if (store == _primary && _fallback != null && _circuitBreakerOptions.EnableFallback)
            {
                _logger.LogWarning("Attempting fallback to secondary Hot Layer store");
                return await _fallback.AppendBatchAsync(aggregateId, branchId, events, ct);
            }

            return HotLayerAppendResult.Fail(ex.Message);
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<HotLayerEvent>> LoadEventsAsync(
        Guid aggregateId,
        Guid branchId,
        string? fromPosition = null,
        CancellationToken ct = default)
    {
        var store = GetActiveStore();
        try
        {
            var result = await store.LoadEventsAsync(aggregateId, branchId, fromPosition, ct);
            // Any return without an exception counts as success, even an empty list.
            RecordSuccess();
            return result;
        }
        catch (Exception ex)
        {
            RecordFailure();
            _logger.LogError(ex, "Failed to load events from Hot Layer");

            // Try fallback if available and primary failed
            if (store == _primary && _fallback != null && _circuitBreakerOptions.EnableFallback)
            {
                return await _fallback.LoadEventsAsync(aggregateId, branchId, fromPosition, ct);
            }

            // On failure without a fallback, callers get an empty list, which looks the same as a
            // stream with no events.
            return Array.Empty<HotLayerEvent>();
        }
    }

    /// <inheritdoc />
    public async Task<long> GetEventCountAsync(
        Guid aggregateId,
        Guid branchId,
        CancellationToken ct = default)
    {
        var store = GetActiveStore();
        try
        {
            var result = await store.GetEventCountAsync(aggregateId, branchId, ct);
            RecordSuccess();
            return result;
        }
        catch (Exception ex)
        {
            RecordFailure();
            _logger.LogError(ex, "Failed to get event count from Hot Layer");

            // Try fallback if available and primary failed
            if (store == _primary && _fallback != null && _circuitBreakerOptions.EnableFallback)
            {
                return await _fallback.GetEventCountAsync(aggregateId, branchId, ct);
            }

            // Zero on failure, the same as for an aggregate with no events.
            return 0;
        }
    }

    /// <inheritdoc />
    public async Task ClearAsync(
        Guid aggregateId,
        Guid branchId,
        string? upToPosition = null,
        CancellationToken ct = default)
    {
        var store = GetActiveStore();
        try
        {
            // Errors propagate unless a fallback retry is made and succeeds.
            await store.ClearAsync(aggregateId, branchId, upToPosition, ct);
            RecordSuccess();
        }
        catch (Exception ex)
        {
            RecordFailure();
            _logger.LogError(ex, "Failed to clear Hot Layer");
            // Try fallback if available and primary failed
            if (store == _primary && _fallback != null && _circuitBreakerOptions.EnableFallback)
            {
                // The fallback clear stands in for the primary one; its exceptions propagate, and
                // it does not change the breaker state.
                await _fallback.ClearAsync(aggregateId, branchId, upToPosition, ct);
            }
            else
            {
                // throw; keeps the original stack trace.
                throw;
            }
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlySet<(Guid aggregateId, Guid branchId)>> GetPendingAggregatesAsync(
        IReadOnlyCollection<(Guid aggregateId, Guid branchId)> keys,
        CancellationToken ct = default)
    {
        // Always queries the primary directly, bypassing the breaker and recording no outcome, so
        // its exceptions reach the caller. The fallback is merged in even while the circuit is
        // Closed, so keys with events in either store are reported.
        var primaryResult = await _primary.GetPendingAggregatesAsync(keys, ct);
        // Copied into a HashSet so the fallback results can be merged and a key found in both
        // stores appears once.
        var pending = primaryResult.ToHashSet();

        // Also union with fallback results if available and enabled
        if (_fallback != null && _circuitBreakerOptions.EnableFallback)
        {
            pending.UnionWith(await _fallback.GetPendingAggregatesAsync(keys, ct));
        }

        return pending;
    }

    /// <inheritdoc />
    public async Task<bool> HasEventsAsync(
        Guid aggregateId,
        Guid branchId,
        CancellationToken ct = default)
    {
        var store = GetActiveStore();
        try
        {
            var result = await store.HasEventsAsync(aggregateId, branchId, ct);
            RecordSuccess();
            return result;
        }
        catch (Exception ex)
        {
            RecordFailure();
            _logger.LogError(ex, "Failed to check Hot Layer events");

            // Try fallback if available and primary failed
            if (store == _primary && _fallback != null && _circuitBreakerOptions.EnableFallback)
            {
                return await _fallback.HasEventsAsync(aggregateId, branchId, ct);
            }

            return false;
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<(Guid aggregateId, Guid branchId)>> GetActiveAggregatesAsync(
        CancellationToken ct = default)
    {
        var store = GetActiveStore();
        try
        {
            var result = await store.GetActiveAggregatesAsync(ct);
            RecordSuccess();
            return result;
        }
        catch (Exception ex)
        {
            RecordFailure();
            _logger.LogError(ex, "Failed to get active aggregates from Hot Layer");

            // Try fallback if available and primary failed
            if (store == _primary && _fallback != null && _circuitBreakerOptions.EnableFallback)
            {
                return await _fallback.GetActiveAggregatesAsync(ct);
            }

            return Array.Empty<(Guid, Guid)>();
        }
    }

    /// <inheritdoc />
    public async Task<bool> IsHealthyAsync(CancellationToken ct = default)
    {
        // The primary is probed directly rather than through GetActiveStore. A healthy primary
        // closes the circuit only from HalfOpen, while an unhealthy one counts as a failure and
        // pushes back the reset even while Open; an exception from the probe is not caught.
        var primaryHealthy = await _primary.IsHealthyAsync(ct);
        if (primaryHealthy)
        {
            RecordSuccess();
            return true;
        }

        RecordFailure();

        if (_fallback != null && _circuitBreakerOptions.EnableFallback)
        {
            // The result then reflects the fallback, so true can be returned while the primary is
            // down.
            return await _fallback.IsHealthyAsync(ct);
        }

        return false;
    }

    /// <summary>
    /// Gets the current circuit breaker state.
    /// </summary>
    public CircuitState CurrentState => _state;

    /// <summary>
    /// Gets the current failure count.
    /// </summary>
    public int FailureCount => _failureCount;
}
