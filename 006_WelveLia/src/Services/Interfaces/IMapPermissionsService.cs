using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Services.Interfaces;

/// <summary>
/// Provides permissions for a user against a map/branch.
/// </summary>
public interface IMapPermissionsService
{
    /// <summary>Returns the branch-level map context.</summary>
    Task<MapContextDto> GetContextAsync(Guid mapId, Guid branchId, UserDto user, CancellationToken cancellationToken = default);

    /// <summary>Computes the permissions dto for the user against the map/branch.</summary>
    Task<MapPermissionsDto> ComputePermissionsAsync(Guid mapId, Guid branchId, UserDto user, CancellationToken cancellationToken = default);

    /// <summary>Notifies subscribers that the permissions of a map/branch have changed for the given reason.</summary>
    Task NotifyPermissionsChangedAsync(Guid mapId, Guid branchId, PermissionChangeReason reason, CancellationToken cancellationToken = default);
    /// <summary>
    /// Targets one user. Unlike NotifyPermissionsChangedAsync, mapId and branchId are nullable, so
    /// a change need not name a map or branch.
    /// </summary>
    Task NotifyUserPermissionsChangedAsync(Guid userId, Guid? mapId, Guid? branchId, PermissionChangeReason reason, CancellationToken cancellationToken = default);
}
