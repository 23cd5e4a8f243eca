/*
 * Manages requests from users for access to shareable entities. It can list the requests on an
 * entity, check whether one user already has a request, create a request, and approve or reject
 * one. Every method is generic over the key, request, entity and share types. Each one finds its
 * entity through ShareHelper, which turns the caller's key selector and key into an equality
 * predicate. Creating a request saves it first, then notifies one user who has full access, then
 * writes a security audit entry. Answering a request always deletes it: a rejection only notifies
 * the requester, while an approval also grants or widens the requester's share, notifies them and
 * is audited.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Helpers;
using WelveLia.InputModels;
using WelveLia.Models.Audit;
using WelveLia.Shared.Enums;
using WelveLia.Domain.Common.Entities.Share;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.Interfaces.Core.Notification;
using WelveLia.Shared.Extensions;
using WelveLia.ViewModels.Share;

namespace WelveLia.Services.Share;

/// <summary>
/// All methods work through the one PSDatabaseContext instance, so each SaveChangesAsync persists
/// every change that context is tracking at that moment.
/// </summary>
public class AccessRequestService(
    PSDatabaseContext dbContext, 
    IStringLocalizer<AccessRequestService> localizer,
    ISecurityAuditService securityAuditService,
    IAccessEvaluationService accessEvaluationService,
    IMasterNotificationService notificationService,
    IShareAccessEvaluationService shareAccessEvaluationService) : IAccessRequestService, IScopedService
{
    /// <summary>
    /// Placeholders as filled in CreateRequest: {0} requester user name, {1} requested role, {2}
    /// map title or "-", {3} entity id string.
    /// </summary>
    const string AccessCreatedMessage = "The user {0} has requested “{1}” access to the map {2} ({3}) map using the “Share Access” feature.";
    /// <summary>
    /// Placeholders as filled in AnswerAccessRequest: {0} requester user name, {1} granted role,
    /// {2} map title or "-", {3} entity id string.
    /// </summary>
    const string AccessApprovedMessage = "The user {0} has been granted access “{1}” to the {2} ({3}) map using the “Share Access” feature. Approved request.";

    /// <summary>
    /// No requester ids are passed, so the filter in GetRequests is off and every request on the
    /// entity whose requester has a user row is returned.
    /// </summary>
    public async Task<IReadOnlyCollection<AccessRequestGetDto>> GetRequestsByEntityKey<TKey, TEntityAccessRequest, TEntity, TEntityShare>(TKey entityKey, Expression<Func<TEntity, TKey>> keySelector, CancellationToken cancellationToken)
        where TKey : struct, IEquatable<TKey>
        where TEntityAccessRequest : EntityAccessRequest
        where TEntity : class, IShareable<TEntityShare,TEntityAccessRequest>
        where TEntityShare : EntityShare
    {
        return await GetRequests<TKey, TEntityAccessRequest, TEntity, TEntityShare>(entityKey, keySelector, cancellationToken);
    }

    /// <summary>
    /// Passing userId as the only requester id narrows the list to that user's requests. The result
    /// is (false, null) when there are none; otherwise it is true with the first request.
    /// </summary>
    public async Task<AccessRequestCheckDto> CheckAccessRequest<TKey, TEntityAccessRequest, TEntity, TEntityShare>(string userId, TKey entityKey, Expression<Func<TEntity, TKey>> keySelector, CancellationToken cancellationToken)
        where TKey : struct, IEquatable<TKey>
        where TEntityAccessRequest : EntityAccessRequest
        where TEntity : class, IShareable<TEntityShare,TEntityAccessRequest>
        where TEntityShare : EntityShare
    {
        var requests = await GetRequests<TKey, TEntityAccessRequest, TEntity, TEntityShare>(entityKey, keySelector, cancellationToken, userId);

        if (requests.IsEmpty()) return new AccessRequestCheckDto(false, null);

        return new AccessRequestCheckDto(true, requests.First());
    }

    /// <summary>
    /// An empty requesterIds array means no filtering by requester. Each returned DTO holds the
    /// request id, the requester's user id and the request comment.
    /// </summary>
    private async Task<IReadOnlyCollection<AccessRequestGetDto>> GetRequests<TKey, TEntityAccessRequest, TEntity, TEntityShare>(TKey entityKey, Expression<Func<TEntity, TKey>> keySelector, CancellationToken cancellationToken,
        params string[] requesterIds)
        where TKey : struct, IEquatable<TKey>
        where TEntityAccessRequest : EntityAccessRequest
        where TEntity : class, IShareable<TEntityShare,TEntityAccessRequest>
        where TEntityShare : EntityShare
    {
        var entities = dbContext.Set<TEntity>().Where(ShareHelper.BuildEqualityFilterPredicate(entityKey, keySelector));

        // With no entity for the key, the result is empty and the join is skipped.
        if (!await entities.AnyAsync(cancellationToken)) return [];

        // The join with Users is an inner join, so requests whose RequestedBy has no matching user
        // row are dropped from the result.
        return await entities
            .SelectMany(k => k.AccessRequests)
            .Where(ar => requesterIds.IsEmpty() ||
                         requesterIds.Contains(ar.RequestedBy))
            .Join(
                dbContext.Users, 
                r => r.RequestedBy,
                u => u.Id,
                (r, u) => new { Request = r, User = u })
            .Select(m => new AccessRequestGetDto(
                m.Request.Id,
                m.User.Id,
                m.Request.Comment))
            .ToArrayAsync(cancellationToken);
    }

    public async Task<Guid> CreateRequest<TKey, TEntityAccessRequest, TEntity, TEntityShare>(TKey entityKey, UserDto requestedBy, AccessRequestCreateDto dto, Expression<Func<TEntity, TKey>> keySelector, CancellationToken cancellationToken)
        where TKey : struct, IEquatable<TKey>
        where TEntityAccessRequest : EntityAccessRequest
        where TEntity : class, IShareable<TEntityShare,TEntityAccessRequest>
        where TEntityShare : EntityShare
    {
        // SingleAsync throws when no user has this id. Only the id and user name are loaded; the
        // user name is needed for the audit message.
        var requester = await dbContext.Users
            .Where(u => u.Id == requestedBy.Id.ToString())
            .Select(u => new { u.Id, u.UserName })
            .SingleAsync(cancellationToken);

        // AccessRequests is included so the duplicate check below runs in memory. SingleAsync
        // throws when no entity matches the predicate, or when more than one does.
        var entity = await dbContext.Set<TEntity>()
            .Include(p => p.AccessRequests)
            .SingleAsync(ShareHelper.BuildEqualityFilterPredicate(entityKey, keySelector), cancellationToken);

        // A second request from the same user returns the existing id and stops there. Nothing is
        // saved, no one is notified and no audit entry is written.
        var accessRequest = entity.AccessRequests.FirstOrDefault(p => p.RequestedBy == requestedBy.Id.ToString());
        if (accessRequest != null)
            return accessRequest.Id;

        // The entity builds the request but does not attach it.
        accessRequest = entity.CreateNewRequest(requester.Id, dto.Comment);

        // The request is saved before anyone is notified or the audit runs. If either of those
        // later steps throws, the request stays stored.
        dbContext.Set<TEntityAccessRequest>().Add(accessRequest);
        await dbContext.SaveChangesAsync(cancellationToken);

        // Collects the ids of users who hold FullAccess on the request's resource type and entity
        // id.
        var usersWithPermission = await accessEvaluationService.GetAccessibleUsersIds(
                accessRequest.AccessRuleResourceType,
                accessRequest.EntityIdAsString,
                AccessRole.FullAccess,
                cancellationToken);

        // The entity id must parse as a Guid. A missing map shows as "-".
        var mapTitle = await GetMapTitle(Guid.Parse(accessRequest.EntityIdAsString), cancellationToken);

        // When no user has full access, the notification is skipped but the audit entry is still
        // written.
        if (!usersWithPermission.IsEmpty())
        {
            // Only the first user with full access is notified.
            var userId = Guid.Parse(usersWithPermission.First());

            // The notification is sent with CancellationToken.None, so the caller's token cannot
            // cancel it once the request has been saved.
            await notificationService.SendNotificationAsync(NotificationModule.Map, new NotificationCreateRequest
            {
                Type = NotificationType.AccessRequestEvents, Description = nameof(NotificationResult.AccessRequestCreate),
                Identificator = Guid.Parse(accessRequest.EntityIdAsString), ProcessName = mapTitle,
                ToUsers = [userId], InitiatorUserId = requestedBy.Id, Comment = accessRequest.Comment
            }, CancellationToken.None);
        }
        
        await securityAuditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>
        {
            Action = SecurityLoggableAction.ShareAccessEditRequest, ActionResult = AuditOperationResult.Success,
            Resource = accessRequest.AccessRuleResourceType.ToString(), ResourceId = accessRequest.EntityIdAsString,
            Message = string.Format(AccessCreatedMessage, requester.UserName, accessRequest.Role.ToString(), mapTitle, accessRequest.EntityIdAsString),
            Payload = new { accessRequest.Id, accessRequest.Comment, accessRequest.RequestedBy, accessRequest.RequestedAt }
        }); 

        return accessRequest.Id;
    }
    
    public async Task AnswerAccessRequest<TKey, TEntityAccessRequest, TEntity, TEntityShare>(TKey entityKey, Guid requestId, UserDto approvedBy, bool isApproved, Expression<Func<TEntity, TKey>> keySelector, CancellationToken cancellationToken = default)
        where TKey : struct, IEquatable<TKey>
        where TEntityAccessRequest : EntityAccessRequest
        where TEntity : class, IShareable<TEntityShare,TEntityAccessRequest>
        where TEntityShare : EntityShare
    {
        // Throws when the entity does not exist.
        var entity = await dbContext.Set<TEntity>()
            .Include(p => p.Shares)
            .Include(p => p.AccessRequests)
            .SingleAsync(ShareHelper.BuildEqualityFilterPredicate(entityKey, keySelector), cancellationToken);

        // Single throws when requestId is not among this entity's requests, so only a request that
        // belongs to the given entity can be answered.
        var accessRequest = entity.AccessRequests.Single(req => req.Id == requestId);

        // One query loads both the approver and the requester. If they are the same user, that
        // single row serves both lookups below.
        var users = await dbContext.Users
            .Where(u => u.Id == approvedBy.Id.ToString() || u.Id == accessRequest.RequestedBy)
            .Select(u => new { u.Id, u.UserName })
            .ToArrayAsync(cancellationToken);
        // First throws when either user row is missing.
        var approver = users.First(p => p.Id == approvedBy.Id.ToString());
        var requestor = users.First(p => p.Id == accessRequest.RequestedBy);
        // The requester's user id must parse as a Guid, because notifications address users by
        // Guid.
        var requestorId = Guid.Parse(requestor.Id);

        // A rejection deletes the request and returns before the audit call, so only approvals
        // reach the audit entry.
        if (!isApproved) 
        {
            dbContext.Set<TEntityAccessRequest>().Remove(accessRequest);
            await dbContext.SaveChangesAsync(cancellationToken);
            // The rejection notification goes to the requester, with the answering user as
            // initiator; Notify sets IsApproved to false.
            await Notify(NotificationResult.AccessRequestReject, accessRequest, requestorId, approvedBy.Id, cancellationToken);
            return;
        }

        // An approved request is removed, as when access is shared directly, in the same
        // SaveChanges as the share.
        dbContext.Set<TEntityAccessRequest>().Remove(accessRequest);
        
        // Looks for a share that already exists for the requester on this entity.
        var share = entity.Shares.FirstOrDefault(m => m.SharedTo == accessRequest.RequestedBy);
        if (share != null)
        {
            // The roles combine as flags. Roles the requester already holds are kept and the
            // requested role is added; if the share holds role A and the request asks for role B,
            // the share ends up with A and B.
            share.Role |= accessRequest.Role;
        }
        else
        {
            ((IShareToUser)entity).ShareTo(approvedBy.Id.ToString(), accessRequest.RequestedBy, accessRequest.Role);
        }

        // One save stores both the request removal and the new or widened share, so they are
        // persisted together.
        await dbContext.SaveChangesAsync(cancellationToken);
        // Notify's return value is reused as the map title in the audit message.
        var mapTitle = await Notify(NotificationResult.AccessRequestApprove, accessRequest, requestorId, approvedBy.Id, cancellationToken);
        await securityAuditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>
        {
            Action = SecurityLoggableAction.ShareAccessGranted, ActionResult = AuditOperationResult.Success,
            Resource = accessRequest.AccessRuleResourceType.ToString(), ResourceId = accessRequest.EntityIdAsString,
            Message = string.Format(AccessApprovedMessage, requestor.UserName, accessRequest.Role.ToString(), mapTitle, accessRequest.EntityIdAsString),
            Payload = new { accessRequest.Id, accessRequest.Comment, isApproved, ApprovedBy = approvedBy.Id.ToString(), ApproverName = approver.UserName }
        }, cancellationToken); 
    }

    /// <summary>
    /// Tells the requester the answer; returns the map title.
    /// </summary>
    private async Task<string?> Notify(NotificationResult result, EntityAccessRequest accessRequest, Guid requestorId, Guid initiatorId, CancellationToken cancellationToken)
    {
        // EntityIdAsString must parse as a Guid; here it serves both as the map id and as the
        // notification identificator.
        var mapTitle = await GetMapTitle(Guid.Parse(accessRequest.EntityIdAsString), cancellationToken);
        await notificationService.SendNotificationAsync(NotificationModule.Map, new NotificationCreateRequest
        {
            Type = NotificationType.AccessRequestEvents, Description = result.ToString(), IsApproved = result == NotificationResult.AccessRequestApprove,
            Identificator = Guid.Parse(accessRequest.EntityIdAsString), ProcessName = mapTitle, ToUsers = [requestorId], InitiatorUserId = initiatorId
        }, cancellationToken);
        return mapTitle;
    }

    private async Task<string?> GetMapTitle(Guid mapId,CancellationToken cancellationToken)
    {
        var mapTitle = await dbContext.Maps
            .Where(p => p.Id == mapId)
            .Select(p => p.Title)
            .FirstOrDefaultAsync(cancellationToken);

        // When no map has this id, or its title is null, "-" is returned so messages and
        // notifications always get some text.
        return mapTitle ?? "-";
    }
}
