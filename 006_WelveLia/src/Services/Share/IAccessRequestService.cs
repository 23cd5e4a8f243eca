/*
 * Manages requests for access to shareable entities, generic over the key type, the request
 * entity, the entity and its share entity. Each method finds the entity through a key value plus a
 * keySelector. Requests can be listed, checked for a user id, created by a UserDto and answered
 * with approval or rejection.
 */
using System.Linq.Expressions;
using WelveLia.Common.Interfaces;
using static WelveLia.Common.Constants;
using WelveLia.Domain.Common.Entities.Share;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.ViewModels.Share;

namespace WelveLia.Services.Share;

public interface IAccessRequestService : IScopedService
{
    /// <summary>
    /// TEntityAccessRequest and TEntityShare appear in no parameter, so C# cannot infer them and
    /// callers must spell out all four type arguments; this interface puts the request type second,
    /// while IShareService puts the share type second. keySelector is an expression tree, not a
    /// delegate, so it can be inspected or translated.
    /// </summary>
    Task<IReadOnlyCollection<AccessRequestGetDto>> GetRequestsByEntityKey<
        TKey, TEntityAccessRequest, TEntity, TEntityShare
    >(
        TKey entityKey,
        Expression<Func<TEntity, TKey>> keySelector,
        CancellationToken cancellationToken = default)
        where TKey : struct, IEquatable<TKey>
        where TEntityAccessRequest : EntityAccessRequest
        where TEntity : class, IShareable<TEntityShare, TEntityAccessRequest>
        where TEntityShare : EntityShare;

    Task<AccessRequestCheckDto> CheckAccessRequest<
        TKey, TEntityAccessRequest, TEntity, TEntityShare
    >(
        string userId,
        TKey entityKey,
        Expression<Func<TEntity, TKey>> keySelector,
        CancellationToken cancellationToken = default)
        where TKey : struct, IEquatable<TKey>
        where TEntityAccessRequest : EntityAccessRequest
        where TEntity : class, IShareable<TEntityShare, TEntityAccessRequest>
        where TEntityShare : EntityShare;

    Task<Guid> CreateRequest<
        TKey, TEntityAccessRequest, TEntity, TEntityShare
    >(
        TKey entityKey,
        UserDto requestedBy,
        AccessRequestCreateDto dto,
        Expression<Func<TEntity, TKey>> keySelector,
        CancellationToken cancellationToken = default)
        where TKey : struct, IEquatable<TKey>
        where TEntityAccessRequest : EntityAccessRequest
        where TEntity : class, IShareable<TEntityShare, TEntityAccessRequest>
        where TEntityShare : EntityShare;

    /// <summary>
    /// isApproved chooses between approving and rejecting the request named by requestId under the
    /// given entity key; approvedBy is passed in either case.
    /// </summary>
    Task AnswerAccessRequest<
        TKey, TEntityAccessRequest, TEntity, TEntityShare
    >(
        TKey entityKey,
        Guid requestId,
        UserDto approvedBy,
        bool isApproved,
        Expression<Func<TEntity, TKey>> keySelector,
        CancellationToken cancellationToken = default)
        where TKey : struct, IEquatable<TKey>
        where TEntityAccessRequest : EntityAccessRequest
        where TEntity : class, IShareable<TEntityShare, TEntityAccessRequest>
        where TEntityShare : EntityShare;
}
