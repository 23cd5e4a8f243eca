using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Common.Entities.Share;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.Interfaces.Core.Notification;
using WelveLia.Shared.Extensions;
using WelveLia.ViewModels.Share;

namespace WelveLia.Services.Share;

public class AccessRequestService(
    PSDatabaseContext dbContext, 
    IStringLocalizer<AccessRequestService> localizer,
    ISecurityAuditService securityAuditService,
    IAccessEvaluationService accessEvaluationService,
    IMasterNotificationService notificationService,
    IShareAccessEvaluationService shareAccessEvaluationService) : IAccessRequestService, IScopedService
{
    /// <summary>
    /// Placeholders are the requester's user name, the access name, the map title and the map key,
    /// in that order.
    /// </summary>
    const string AccessCreatedMessage = "The user {0} has requested “{1}” access to the map {2} ({3}) map using the “Share Access” feature.";
    const string AccessApprovedMessage = "The user {0} has been granted access “{1}” to the {2} ({3}) map using the “Share Access” feature. Approved request.";

    public async Task<IReadOnlyCollection<AccessRequestGetDto>> GetRequestsByEntityKey<TKey, TEntityAccessRequest, TEntity, TEntityShare>(TKey entityKey, Expression<Func<TEntity, TKey>> keySelector, CancellationToken cancellationToken)
        where TKey : struct, IEquatable<TKey>
        where TEntityAccessRequest : EntityAccessRequest
        where TEntity : class, IShareable<TEntityShare,TEntityAccessRequest>
        where TEntityShare : EntityShare
    {
        return await GetRequests<TKey, TEntityAccessRequest, TEntity, TEntityShare>(entityKey, keySelector, cancellationToken);
    }

    public async Task<AccessRequestCheckDto> CheckAccessRequest<TKey, TEntityAccessRequest, TEntity, TEntityShare>(string userId, TKey entityKey, Expression<Func<TEntity, TKey>> keySelector, CancellationToken cancellationToken)
        where TKey : struct, IEquatable<TKey>
        where TEntityAccessRequest : EntityAccessRequest
        where TEntity : class, IShareable<TEntityShare,TEntityAccessRequest>
        where TEntityShare : EntityShare
    {
        var requests = await GetRequests<TKey, TEntityAccessRequest, TEntity, TEntityShare>(entityKey, keySelector, cancellationToken, userId);

        // CreateRequest returns an existing request instead of adding a second one, so First here
        // is the requester's single request.
        if (requests.IsEmpty()) return new AccessRequestCheckDto(false, null);

        return new AccessRequestCheckDto(true, requests.First());
    }

    private async Task<IReadOnlyCollection<AccessRequestGetDto>> GetRequests<TKey, TEntityAccessRequest, TEntity, TEntityShare>(TKey entityKey, Expression<Func<TEntity, TKey>> keySelector, CancellationToken cancellationToken,
        params string[] requesterIds)
        where TKey : struct, IEquatable<TKey>
        where TEntityAccessRequest : EntityAccessRequest
        where TEntity : class, IShareable<TEntityShare,TEntityAccessRequest>
        where TEntityShare : EntityShare
    {
        var entities = dbContext.Set<TEntity>().HasSharingEnabledForKey(keySelector, entityKey);

        // With no sharing-enabled entity for the key, the result is empty and the join is skipped.
        if (!await entities.AnyAsync(cancellationToken)) return [];

        return await entities
            .SelectMany(k => k.AccessRequests)
            .Where(ar => requesterIds.IsEmpty() ||
                         requesterIds.Contains(ar.RequestedBy))
            .Join(
                dbContext.Users, 
                r => r.RequestedBy,
                u => u.Id.ToString(),
                (r, u) => new { Request = r, User = u })
            .Select(m => new AccessRequestGetDto(
                m.Request.Id,
                m.User.FirstName,
                m.User.LastName,
                m.User.Id.ToString(),
                m.Request.Message,
                m.Request.ApprovedBy,
                m.Request.DeniedBy,
                m.Request.CreatedOn))
            .ToArrayAsync(cancellationToken);
    }

    public async Task<Guid> CreateRequest<TKey, TEntityAccessRequest, TEntity, TEntityShare>(TKey entityKey, UserDto requestedBy, AccessRequestCreateDto dto, Expression<Func<TEntity, TKey>> keySelector, CancellationToken cancellationToken)
        where TKey : struct, IEquatable<TKey>
        where TEntityAccessRequest : EntityAccessRequest
        where TEntity : class, IShareable<TEntityShare,TEntityAccessRequest>
        where TEntityShare : EntityShare
    {
        // SingleAsync throws when the requester does not exist, before anything is written.
        var requester = await dbContext.Users
            .Where(u => u.Id == requestedBy.Id)
            .Select(u => new { Id = u.Id.ToString(), u.UserName })
            .SingleAsync(cancellationToken);

        var entity = await dbContext.Set<TEntity>()
            .HasSharingEnabledForKey(keySelector, entityKey)
            .SingleAsync(cancellationToken);

        // Repeating a request is idempotent. The existing id is returned with no new notification
        // and no audit entry.
        var accessRequest = entity.AccessRequests.FirstOrDefault(p => p.RequestedBy == requestedBy.Id.ToString());
        if (accessRequest != null)
            return accessRequest.Id;

        // TEntityAccessRequest must have a constructor taking (entity key,
        // AccessRequestCreateDto); otherwise Activator throws.
        accessRequest = (TEntityAccessRequest)Activator.CreateInstance(typeof(TEntityAccessRequest), entity.Key, dto)!;

        accessRequest.RequestedBy = requestedBy.Id.ToString();

        dbContext.Set<TEntityAccessRequest>().Add(accessRequest);
        // The request is committed before notification and audit, so a failure in either still
        // leaves the request stored.
        await dbContext.SaveChangesAsync(cancellationToken);

        var usersWithPermission = await accessEvaluationService.GetUserIdsWithPermissionAsync(
                [AccessPermissions.MAP_SHARE],
                entityKey.ToString()!,
                cancellationToken);

        // EntityKey must parse as a Guid. A missing map shows as "-".
        var mapTitle = await GetMapTitle(Guid.Parse(accessRequest.EntityKey), cancellationToken);

        if (!usersWithPermission.IsEmpty())
        {
            // Only the first user holding MAP_SHARE is notified.
            var userId = Guid.Parse(usersWithPermission.First());

            const string rbacNameAccessCreated = "The user {0} requested permission for map {1}";        
            // CancellationToken.None keeps a cancelled caller from skipping the notification after
            // the commit.
            await notificationService.Publish(rbacNameAccessCreated, "<br/>", CancellationToken.None,
                [requester.UserName, mapTitle], userId, requestedBy.Id);
        }
        
        await securityAuditService.RequestMade(accessRequest.Id.ToString(), accessRequest.Message, nameof(accessRequest.EntityKey),accessRequest.EntityKey
     ,accessRequest.RequestedBy, accessRequest.RequestedOn,  string.Format(AccessCreatedMessage, requester.UserName, shareAccessEvaluationService.GetAccessName(accessRequest.AccessType),mapTitle , accessRequest.EntityKey)); 

        return accessRequest.Id;
    }
    
    public async Task AnswerAccessRequest<TKey, TEntityAccessRequest, TEntity, TEntityShare>(TKey entityKey, Guid requestId, UserDto approvedBy, bool isApproved, Expression<Func<TEntity, TKey>> keySelector, CancellationToken cancellationToken = default)
        where TKey : struct, IEquatable<TKey>
        where TEntityAccessRequest : EntityAccessRequest
        where TEntity : class, IShareable<TEntityShare,TEntityAccessRequest>
        where TEntityShare : EntityShare
    {
        // Throws when the entity does not exist or has sharing disabled.
        var entity = await dbContext.Set<TEntity>()
            .HasSharingEnabledForKey(keySelector, entityKey)
            .SingleAsync(cancellationToken);

        // Throws when the request does not belong to this entity.
        var accessRequest = entity.AccessRequests.Single(req => req.Id == requestId);

        // Both users are loaded in one query, and First throws if either is missing. When the
        // approver is the requester, both names resolve to the same row.
        var users = await dbContext.Users
            .Where(u => u.Id == approvedBy.Id || u.Id.ToString() == accessRequest.RequestedBy)
            .Select(u => new { Id = u.Id.ToString(), u.UserName })
            .ToArrayAsync(cancellationToken);
        var approver = users.First(p => p.Id == approvedBy.Id.ToString());
        var requestor = users.First(p => p.Id == accessRequest.RequestedBy);
        var requestorId = Guid.Parse(requestor.Id);

        // A rejection deletes the request and returns before the audit call, so only approvals
        // reach SecurityDecision.
        if (!isApproved) 
        {
            dbContext.Set<TEntityAccessRequest>().Remove(accessRequest);
            await dbContext.SaveChangesAsync(cancellationToken);
            await notificationService.Publish("Your map access request was rejected", "<br/>",cancellationToken,[], requestorId, approvedBy.Id);
            return;
        }

        // An approved request is kept, with ApprovedBy set, and saved in the same SaveChanges as
        // the share.
        accessRequest.ApprovedBy = approvedBy.Id.ToString();
        
        var share = entity.Shares.FirstOrDefault(m => m.SharedTo == accessRequest.RequestedBy);
        if (share != null)
        {
            // The requested access flags are ORed into the existing share, so access already
            // granted is never removed.
            share.Access |= accessRequest.AccessType;
        }
        else
        {
            var requestedBy = accessRequest.Share();
            
            // SharedBy records the approver, not the requester.
            requestedBy.SharedBy = approvedBy.Id.ToString();
            entity.Shares.Add(requestedBy);
        }

        await dbContext.SaveChangesAsync(cancellationToken);
        var mapTitle = await GetMapTitle(Guid.Parse(accessRequest.EntityKey), cancellationToken);
        await notificationService.Publish($"Your map access request was approved<br/> “{shareAccessEvaluationService.GetAccessName(accessRequest.AccessType)}” access to the map “{mapTitle}” is granted.", "<br/>",
            cancellationToken, [],requestorId, approvedBy.Id);
        // isApproved is always true at this point.
        await securityAuditService.SecurityDecision(accessRequest.Id.ToString(), accessRequest.Message, isApproved, approvedBy.Id.ToString(), DateTime.UtcNow, string.Format(AccessApprovedMessage,
        requestor.UserName, shareAccessEvaluationService.GetAccessName(accessRequest.AccessType), mapTitle, accessRequest.EntityKey), approver.UserName); 
    }

    private async Task<string?> GetMapTitle(Guid mapId,CancellationToken cancellationToken)
    {
        var mapTitle = await dbContext.Maps
            .Where(p => p.Id == mapId)
            .Select(p => p.Title)
            .FirstOrDefaultAsync(cancellationToken);

        return mapTitle ?? "-";
    }
}
