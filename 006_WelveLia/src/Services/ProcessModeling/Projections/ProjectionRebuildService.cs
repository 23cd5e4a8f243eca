using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections;

namespace WelveLia.Services.ProcessModeling.Projections;

/// <summary>
/// On-demand service to rebuild Map Projections from EventStore.
/// Useful for:
/// - Initial migration of existing maps
/// - Disaster recovery when projection is corrupted
/// - Manual refresh when needed
/// 
/// WARNING: This is a DESTRUCTIVE operation that DELETES existing projections and rebuilds them from scratch.
/// </summary>
public sealed class ProjectionRebuildService : IProjectionRebuildService
{
	private readonly IServiceProvider _serviceProvider;
	private readonly ILogger<ProjectionRebuildService> _logger;
	
	// Concurrency control: prevent simultaneous rebuilds for the same Map/Branch
	private static readonly ConcurrentDictionary<string, SemaphoreSlim> _rebuildLocks = new();

	public ProjectionRebuildService(
		IServiceProvider serviceProvider,
		ILogger<ProjectionRebuildService> logger)
	{
		_serviceProvider = serviceProvider;
		_logger = logger;
	}

	/// <summary>
	/// Rebuilds projection for a specific Map/Branch from scratch.
	/// DELETES existing projection (if any) and replays all events from EventStore to rebuild.
	/// </summary>
	/// <param name="mapId">Map to rebuild</param>
	/// <param name="branchId">Branch to rebuild</param>
	/// <param name="ct">Cancellation token</param>
	public async Task RebuildProjectionAsync(Guid mapId, Guid branchId, CancellationToken ct = default)
	{
		// Concurrency control: prevent simultaneous rebuilds for the same Map/Branch
		string lockKey = $"{mapId}:{branchId}";
		// The dictionary is static, so the one-at-a-time rule holds across every instance of this
		// service in the process, keyed per map and branch.
		SemaphoreSlim semaphore;
		bool lockAcquired;
		while (true)
		{
			semaphore = _rebuildLocks.GetOrAdd(lockKey, _ => new SemaphoreSlim(1, 1));
		
			// A zero timeout makes this a try-lock. A second request for the same map and branch
			// returns at once instead of queuing behind the running rebuild.
			lockAcquired = await semaphore.WaitAsync(0, ct);
			// A semaphore that is no longer registered belongs to a finished rebuild; fetch the current one.
			if (!lockAcquired || (_rebuildLocks.TryGetValue(lockKey, out var current) && current == semaphore))
			{
				break;
			}
			semaphore.Release();
		}
		if (!lockAcquired)
		{
			_logger.LogDebug("Projection rebuild already in progress for Map {MapId}, Branch {BranchId}. Skipping.", mapId, branchId);
			return;
		}

		// The try begins only after the lock is held, so the finally never releases a semaphore
		// this call did not take.
		try
		{
			// DbContext and IEventStore are created fresh for each rebuild using a dedicated scope to ensure thread-safety.
			await using AsyncServiceScope scope = _serviceProvider.CreateAsyncScope();
			
			PSDatabaseContext dbContext = scope.ServiceProvider.GetRequiredService<PSDatabaseContext>();
			IEventStore eventStore = scope.ServiceProvider.GetRequiredService<IEventStore>();
			EventDispatcherProjector projector = scope.ServiceProvider.GetRequiredService<EventDispatcherProjector>();
			
			_logger.LogInformation("Starting projection rebuild for Map {MapId}, Branch {BranchId}", mapId, branchId);
			DateTimeOffset startTime = DateTimeOffset.UtcNow;

			// Load all events from EventStore (scoped query)
			IReadOnlyCollection<WelveLia.Domain.ProcessModeling.Events.DomainEvent> events = await eventStore.LoadEventsAsync(mapId, branchId, long.MaxValue, ct);
			
			// Returning here comes before the delete, so a map with no stored history keeps its
			// existing view.
			if (events.Count == 0)
			{
				_logger.LogWarning("No events found in EventStore for Map {MapId}, Branch {BranchId}. Cannot rebuild projection.", mapId, branchId);
				return;
			}

			_logger.LogDebug("Loaded {EventCount} events from EventStore for Map {MapId}, Branch {BranchId}", 
				events.Count, mapId, branchId);

			// Delete existing projection scoped to this Map/Branch (bounded operation)
			int deletedCount = await dbContext.MapProjections
				.IgnoreQueryFilters()
				.Where(p => p.MapId == mapId && p.BranchId == branchId)
				.ExecuteDeleteAsync(ct);
			
			if (deletedCount > 0)
			{
				_logger.LogDebug("Deleted {Count} existing projection(s) for Map {MapId}, Branch {BranchId}", deletedCount, mapId, branchId);
			}

			// Project (replay all events to rebuild projection from scratch)
			await projector.ProjectAsync(mapId, branchId, events.ToList(), ct);

			// The duration covers loading, deleting and replaying, but not scope creation.
			TimeSpan duration = DateTimeOffset.UtcNow - startTime;
			_logger.LogInformation("Successfully rebuilt projection for Map {MapId}, Branch {BranchId}. " +
				"Events: {EventCount}, Duration: {DurationMs}ms",
				mapId, branchId, events.Count, duration.TotalMilliseconds);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to rebuild projection for Map {MapId}, Branch {BranchId}", mapId, branchId);
			// Rethrowing keeps the failure visible to the caller, and the finally still releases
			// the lock.
			throw;
		}
		finally
		{
			// Cleanup: remove this lock while it is still held, so no later caller can run under it.
			// This prevents memory growth in the dictionary over time for many different maps.
			_rebuildLocks.TryRemove(new KeyValuePair<string, SemaphoreSlim>(lockKey, semaphore));
			semaphore.Release();
		}
	}
}
