/*
 * Keeps, in process memory, which connections are present on each map branch. A forward index maps
 * a composite key built from the map and branch ids to per-connection presence records. A reverse
 * index maps each connection to the keys it joined, so a disconnect can clear every map it was on
 * without scanning them all. Joining writes both indexes, while leaving and disconnecting remove
 * from both and drop outer entries that become empty. The read methods consult only the forward
 * index, and every method finishes synchronously, returning an already-completed task.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace WelveLia.Infrastructure.Presence;

using WelveLia.Domain.ProcessModeling.Interfaces;

/// <summary>
/// In-memory implementation of IPresenceTracker for single-server scenarios.
/// Use RedisPresenceTracker for multi-server deployments.
/// </summary>
public class InMemoryPresenceTracker : IPresenceTracker
{
    // Format: "{mapId}:{branchId}" -> (ConnectionId -> UserPresenceData)
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, UserPresenceData>> _presence = new();

    // Reverse lookup: connectionId -> set of map keys
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> _connectionMaps = new();

    private readonly ILogger<InMemoryPresenceTracker> _logger;

    public InMemoryPresenceTracker(ILogger<InMemoryPresenceTracker> logger)
    {
        _logger = logger;
        // Logged at warning level once per instance, at construction, so logs show whenever this
        // single-process tracker is the one wired in.
        _logger.LogWarning("Using InMemoryPresenceTracker - this will NOT scale to multiple servers. Use RedisPresenceTracker for production deployments.");
    }

    /// <summary>
    /// Guids format with hyphens but no colons, so splitting this key on ':' later yields exactly
    /// two parts that parse back into the original ids.
    /// </summary>
    private static string GetMapKey(Guid mapId, Guid branchId) => $"{mapId}:{branchId}";

    public Task<bool> JoinMapAsync(Guid mapId, Guid branchId, string connectionId, UserPresenceData presence, CancellationToken ct = default)
    {
        var mapKey = GetMapKey(mapId, branchId);

        // Add to presence map
        var usersOnMap = _presence.GetOrAdd(mapKey, _ => new ConcurrentDictionary<string, UserPresenceData>());
        // The indexer overwrites, so a repeated join from the same connection replaces its earlier
        // presence instead of adding a second entry, and the map's count stays at one for it.
        usersOnMap[connectionId] = presence;

        // Track reverse lookup
        var connectionMaps = _connectionMaps.GetOrAdd(connectionId, _ => new ConcurrentDictionary<string, byte>());
        // The byte value is a placeholder because only the keys matter, and TryAdd makes a
        // repeated join leave the set unchanged.
        connectionMaps.TryAdd(mapKey, 0);

        _logger.LogDebug("User {UserId} joined map presence (in-memory): MapId={MapId}, BranchId={BranchId}",
            presence.UserId, mapId, branchId);

        return Task.FromResult(true);
    }

    public Task<bool> LeaveMapAsync(Guid mapId, Guid branchId, string connectionId, CancellationToken ct = default)
    {
        var mapKey = GetMapKey(mapId, branchId);

        if (_presence.TryGetValue(mapKey, out var usersOnMap))
        {
            // Removing a connection that never joined does nothing, and the method still returns
            // true.
            usersOnMap.TryRemove(connectionId, out _);

            // Remove map entry if empty
            if (usersOnMap.IsEmpty)
            {
                // Once the emptied entry is dropped, later reads for this map take their not-found
                // branches and return an empty list, null or zero.
                _presence.TryRemove(mapKey, out _);
                _logger.LogInformation("Last user left map (in-memory): MapId={MapId}, BranchId={BranchId} - ready for compaction", mapId, branchId);
            }
        }

        // Remove from reverse lookup
        if (_connectionMaps.TryGetValue(connectionId, out var connectionMaps))
        {
            connectionMaps.TryRemove(mapKey, out _);
            // Dropping the connection's empty set keeps the reverse index from holding entries for
            // connections that are on no map.
            if (connectionMaps.IsEmpty)
            {
                _connectionMaps.TryRemove(connectionId, out _);
            }
        }

        _logger.LogDebug("User left map presence (in-memory): MapId={MapId}, BranchId={BranchId}, ConnectionId={ConnectionId}",
            mapId, branchId, connectionId);

        return Task.FromResult(true);
    }

    public Task<UserPresenceData?> UpdatePresenceAsync(Guid mapId, Guid branchId, string connectionId,
        Func<UserPresenceData, UserPresenceData> updateAction, CancellationToken ct = default)
    {
        var mapKey = GetMapKey(mapId, branchId);

        // Null is returned when either the map or the connection is absent, so the update callback
        // only ever receives a presence that was stored by a join.
        if (!_presence.TryGetValue(mapKey, out var usersOnMap))
        {
            return Task.FromResult<UserPresenceData?>(null);
        }

        if (!usersOnMap.TryGetValue(connectionId, out var currentPresence))
        {
            return Task.FromResult<UserPresenceData?>(null);
        }

        var updatedPresence = updateAction(currentPresence);
        // The callback's result replaces the stored record and is also what the caller gets back.
        usersOnMap[connectionId] = updatedPresence;

        return Task.FromResult<UserPresenceData?>(updatedPresence);
    }

    public Task<IReadOnlyList<UserPresenceData>> GetUsersOnMapAsync(Guid mapId, Guid branchId, CancellationToken ct = default)
    {
        var mapKey = GetMapKey(mapId, branchId);

        if (!_presence.TryGetValue(mapKey, out var usersOnMap))
        {
            return Task.FromResult<IReadOnlyList<UserPresenceData>>(Array.Empty<UserPresenceData>());
        }

        // ToList copies the values, so the returned list does not change when connections later
        // join or leave.
        return Task.FromResult<IReadOnlyList<UserPresenceData>>(usersOnMap.Values.ToList());
    }

    public Task<UserPresenceData?> GetUserPresenceAsync(Guid mapId, Guid branchId, string connectionId, CancellationToken ct = default)
    {
        var mapKey = GetMapKey(mapId, branchId);

        if (!_presence.TryGetValue(mapKey, out var usersOnMap))
        {
            return Task.FromResult<UserPresenceData?>(null);
        }

        // On a miss, TryGetValue leaves presence at its default of null, which is what the caller
        // receives.
        usersOnMap.TryGetValue(connectionId, out var presence);
        return Task.FromResult<UserPresenceData?>(presence);
    }

    public Task<int> GetUserCountAsync(Guid mapId, Guid branchId, CancellationToken ct = default)
    {
        var mapKey = GetMapKey(mapId, branchId);

        if (!_presence.TryGetValue(mapKey, out var usersOnMap))
        {
            return Task.FromResult(0);
        }

        // This counts connections, not distinct users, so one user with two connections on the map
        // counts as two.
        return Task.FromResult(usersOnMap.Count);
    }

    public Task<IReadOnlyList<(Guid mapId, Guid branchId)>> GetMapsWithNoUsersAsync(CancellationToken ct = default)
    {
        // In-memory implementation: scan all maps for empty ones
        var emptyMaps = new List<(Guid, Guid)>();

        foreach (var (mapKey, usersOnMap) in _presence)
        {
            if (usersOnMap.IsEmpty)
            {
                var parts = mapKey.Split(':');
                // Keys that do not split into two parsable Guids are neither reported nor removed.
                if (parts.Length == 2 && Guid.TryParse(parts[0], out var mapId) && Guid.TryParse(parts[1], out var branchId))
                {
                    emptyMaps.Add((mapId, branchId));
                    // Cleanup the empty entry
                    _presence.TryRemove(mapKey, out _);
                }
            }
        }

        return Task.FromResult<IReadOnlyList<(Guid, Guid)>>(emptyMaps);
    }

    public Task<IReadOnlyList<(Guid mapId, Guid branchId, UserPresenceData presence)>> RemoveConnectionFromAllMapsAsync(string connectionId, CancellationToken ct = default)
    {
        var leftMaps = new List<(Guid, Guid, UserPresenceData)>();

        // Get all maps this connection was on
        if (_connectionMaps.TryRemove(connectionId, out var connectionMaps))
        {
            // The reverse entry is already removed at this point, so the connection ends with no
            // reverse entry even if some of its map keys are gone from the forward index.
            foreach (var mapKey in connectionMaps.Keys)
            {
                if (_presence.TryGetValue(mapKey, out var usersOnMap))
                {
                    // A map is reported only when this call actually removed the connection from
                    // it, and it is reported together with the presence it held.
                    if (usersOnMap.TryRemove(connectionId, out var presence))
                    {
                        // Parse map key to get mapId and branchId
                        var parts = mapKey.Split(':');
                        if (parts.Length == 2 && Guid.TryParse(parts[0], out var mapId) && Guid.TryParse(parts[1], out var branchId))
                        {
                            leftMaps.Add((mapId, branchId, presence));

                            // Remove the map entry and log if it is now empty
                            if (usersOnMap.IsEmpty)
                            {
                                _presence.TryRemove(mapKey, out _);
                                _logger.LogInformation("Last user disconnected from map (in-memory): MapId={MapId}, BranchId={BranchId}", mapId, branchId);
                            }
                        }
                    }
                }
            }
        }

        _logger.LogDebug("Removed connection {ConnectionId} from {MapCount} maps (in-memory)", connectionId, leftMaps.Count);

        // An unknown connection yields an empty list.
        return Task.FromResult<IReadOnlyList<(Guid, Guid, UserPresenceData)>>(leftMaps);
    }
}
