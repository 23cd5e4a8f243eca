namespace WelveLia.Domain.ProcessModeling.Interfaces;

/// <summary>
/// Interface for managing user presence on maps
/// Tracks which users are viewing/editing each map in real-time
/// </summary>
public interface IPresenceTracker
{
    /// <summary>
    /// User joins a map (via SignalR).
    /// Adds connectionId to the list of vSeats (vSeats) for this map/branch.
    /// Note: A single user may have multiple connections (browser tabs) and thus occupy multiple vSeats.
    /// </summary>
    /// <param name="mapId">Map ID the user is joining</param>
    /// <param name="branchId">Branch ID being viewed</param>
    /// <param name="connectionId">SignalR connection ID</param>
    /// <param name="presence">User presence data</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>True if this is the first vSeat for this user on this map (for notification purposes)</returns>
    Task<bool> JoinMapAsync(
        Guid mapId,
        Guid branchId,
        string connectionId,
        UserPresenceData presence,
        CancellationToken ct = default);

    /// <summary>
    /// User leaves a map (via SignalR).
    /// Removes connectionId from the list of vSeats for this map/branch.
    /// Note: If this is the user's last vSeat for the map, the user becomes completely offline.
    /// </summary>
    /// <param name="mapId">Map ID the user is leaving</param>
    /// <param name="branchId">Branch ID being viewed</param>
    /// <param name="connectionId">SignalR connection ID</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>True if this was the user's last vSeat for the map (user is now offline), false otherwise</returns>
    Task<bool> LeaveMapAsync(
        Guid mapId,
        Guid branchId,
        string connectionId,
        CancellationToken ct = default);

    /// <summary>
    /// Updates user presence data (heartbeat or activity update)
    /// </summary>
    /// <param name="mapId">Map ID</param>
    /// <param name="branchId">Branch ID</param>
    /// <param name="connectionId">SignalR connection ID</param>
    /// <param name="updateAction">Function to update presence data</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Updated presence data if connection exists, null otherwise</returns>
    Task<UserPresenceData?> UpdatePresenceAsync(
        Guid mapId,
        Guid branchId,
        string connectionId,
        Func<UserPresenceData, UserPresenceData> updateAction,
        CancellationToken ct = default);

    /// <summary>
    /// Gets all users currently on a map
    /// </summary>
    /// <param name="mapId">Map ID</param>
    /// <param name="branchId">Branch ID</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>List of user presence data</returns>
    Task<IReadOnlyList<UserPresenceData>> GetUsersOnMapAsync(
        Guid mapId,
        Guid branchId,
        CancellationToken ct = default);

    /// <summary>
    /// Gets presence data for a specific connection
    /// </summary>
    /// <param name="mapId">Map ID</param>
    /// <param name="branchId">Branch ID</param>
    /// <param name="connectionId">SignalR connection ID</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>User presence data if found, null otherwise</returns>
    Task<UserPresenceData?> GetUserPresenceAsync(
        Guid mapId,
        Guid branchId,
        string connectionId,
        CancellationToken ct = default);

    /// <summary>
    /// Gets count of unique users on a map (filters out same user opening multiple browser tabs)
    /// </summary>
    /// <param name="mapId">Map ID</param>
    /// <param name="branchId">Branch ID</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Number of unique users</returns>
    Task<int> GetUserCountAsync(
        Guid mapId,
        Guid branchId,
        CancellationToken ct = default);

    /// <summary>
    /// Gets all maps that currently have no users connected.
    /// This indicates when to cleanup branch state cache.
    /// </summary>
    /// <param name="ct">Cancellation token</param>
    /// <returns>List of (mapId, branchId) pairs that have no users</returns>
    Task<IReadOnlyList<(Guid mapId, Guid branchId)>> GetMapsWithNoUsersAsync(CancellationToken ct = default);

    /// <summary>
    /// Removes a connection from all maps it was subscribed to using reverse index.
    /// Called on disconnect to ensure all vSeats are removed from all maps.
    /// </summary>
    /// <param name="connectionId">SignalR connection ID</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>List of (mapId, branchId, presence) tuples for all removed presences</returns>
    Task<IReadOnlyList<(Guid mapId, Guid branchId, UserPresenceData presence)>> RemoveConnectionFromAllMapsAsync(
        string connectionId,
        CancellationToken ct = default);
}
