/*
 * Manages entity shares: listing the shares of an entity, sharing an entity with users, and
 * updating or deleting single shares or all shares of one user. Generic members find the entity by
 * key and keySelector, while business processes have their own non-generic members keyed by Guid,
 * including granting an owner. GetUserCatalog returns ShareUserItem entries.
 */
using System.Linq.Expressions;
using WelveLia.Common.Interfaces;
using static WelveLia.Common.Constants;
using WelveLia.Domain.Common.Entities.Share;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.ViewModels.Share;

namespace WelveLia.Services.Share;

public interface IShareService : IScopedService
{
    /// <summary>
    /// TEntityShare and TEntityAccessRequest appear in no parameter, so all four type arguments
    /// must be given explicitly in this order; the second and fourth are swapped compared with
    /// IAccessRequestService.
    /// </summary>
    Task<IReadOnlyCollection<ShareGetDto>> GetSharesByEntityKey<
        TKey, TEntityShare, TEntity, TEntityAccessRequest
    >(
        TKey entityKey,
        Expression<Func<TEntity, TKey>> keySelector,
        CancellationToken cancellationToken = default)
        where TKey : struct, IEquatable<TKey>
        where TEntityShare : EntityShare
        where TEntity : class, IShareable<TEntityShare, TEntityAccessRequest>
        where TEntityAccessRequest : EntityAccessRequest;

    Task<IReadOnlyCollection<ShareUserItem>> GetUserCatalog(CancellationToken cancellationToken = default);

    Task ShareEntity<
        TKey, TEntityShare, TEntity, TEntityAccessRequest
    >(
        TKey entityKey,
        string userId,
        EntityShareToUsersDto dto,
        Expression<Func<TEntity, TKey>> keySelector,
        CancellationToken cancellationToken = default)
        where TKey : struct, IEquatable<TKey>
        where TEntityShare : EntityShare
        where TEntity : class, IShareable<TEntityShare, TEntityAccessRequest>
        where TEntityAccessRequest : EntityAccessRequest;

    Task<IReadOnlyCollection<ShareGetDto>> GetBusinessProcessShares(
        Guid businessProcessId,
        CancellationToken cancellationToken = default);

    Task ShareBusinessProcess(
        Guid businessProcessId,
        string sharedBy,
        EntityShareToUsersDto dto,
        CancellationToken cancellationToken = default);

    Task GrantBusinessProcessOwner(
        Guid businessProcessId,
        string ownerUserId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Update and Delete address a share by its own Guid and take the acting UserDto, with no
    /// entity key or type arguments.
    /// </summary>
    Task Update(
        UserDto user,
        Guid shareId,
        ShareUpdateDto dto,
        CancellationToken cancellationToken = default);

    Task Delete(UserDto user, Guid shareId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes only a user id, with no entity key or type arguments.
    /// </summary>
    Task DeleteUserAllShares(
        string userId,
        CancellationToken cancellationToken = default);
}
