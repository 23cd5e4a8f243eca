/*
 * Declares async, cancellable operations on comments within a map: listing and reading take a
 * branch id, create takes the branch and the commenting UserDto, and update, delete and resolve
 * take a user id.
 */
using WelveLia.InputModels;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.ViewModels;

namespace WelveLia.Services.Interfaces;

public interface IMapCommentService : WelveLia.Common.Interfaces.IScopedService
{
    Task<List<MapCommentViewModel>> GetCommentsAsync(Guid mapId, Guid branchId, CancellationToken ct = default);
    Task<MapCommentViewModel> GetCommentAsync(Guid mapId, Guid commentId, Guid branchId, CancellationToken ct = default);
    Task<MapCommentViewModel> CreateCommentAsync(Guid mapId, Guid branchId, UserDto commentator, CreateMapCommentRequest request, CancellationToken ct = default);
    /// <summary>
    /// Update, delete and resolve take no branch id, only the map, comment and user ids.
    /// </summary>
    Task<MapCommentViewModel> UpdateCommentAsync(Guid mapId, Guid commentId, Guid userId, UpdateMapCommentRequest request, CancellationToken ct = default);
    Task<bool> DeleteCommentAsync(Guid mapId, Guid commentId, Guid userId, CancellationToken ct = default);
    Task<MapCommentViewModel> ResolveCommentAsync(Guid mapId, Guid commentId, Guid userId, bool isResolved, CancellationToken ct = default);
}
