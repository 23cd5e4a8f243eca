/*
 * Manages who can reach shareable records by reading, creating, changing and removing share rows
 * in the EF Core context, and writes security audit entries after each change. The generic methods
 * take a key and a key-selector expression, which ShareHelper turns into a filter predicate, so
 * one code path serves every IShareable entity type. Business processes have their own methods
 * that work on BusinessProcessShares directly. Every user lookup goes through GenerateUserQuery,
 * so inactive users never appear in catalogs or share lists and are rejected as recipients by
 * ShareEntity and ShareBusinessProcess. Mutating methods validate input, check rights and role,
 * save, and only then log, so a failed save leaves no audit record.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Identity;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.BusinessProcesses.Entities.Share;
using WelveLia.Domain.Common.Entities.Share;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Entities.Share;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Entities.Share;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Extensions;
using WelveLia.ViewModels.Share;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Models.Audit;

namespace WelveLia.Services.Share;

/// <summary>
/// All methods share one context instance, so entities tracked by one query are saved by a later
/// SaveChangesAsync in the same method.
/// </summary>
public class ShareService(
    PSDatabaseContext dbContext,
    IStringLocalizer<SharedResource> localizer,
    ISecurityAuditService securityAuditService,
    IAccessEvaluationService accessEvaluationService)
    : IShareService, IScopedService
{
    /// <summary>
    /// Format placeholders: {0} recipient names, {1} role, {2} business process id; this message
    /// has no title slot.
    /// </summary>
    private const string BusinessProcessAccessGrantedAuditMessage = 
        "The user(s) {0} has been granted access «{1}» to the ({2}) business process using the “Share Access” feature.";
    
    /// <summary>
    /// Placeholders: {0} recipient names, {1} role, {2} title, {3} entity key; the project and task
    /// variants below use the same layout.
    /// </summary>
    private const string MapAccessGrantedAuditMessage = 
        "The user(s) {0} has been granted access «{1}» to the {2} ({3}) map using the “Share Access” feature.";
    
    private const string TaskRecorderProjectAccessGrantedAuditMessage = 
        "The user(s) {0} has been granted access «{1}» to the {2} ({3}) project using the “Share Access” feature.";
    
    private const string TaskRecordSeriesAccessGrantedAuditMessage = 
        "The user(s) {0} has been granted access «{1}» to the {2} ({3}) task using the “Share Access” feature.";
    
    /// <summary>
    /// Placeholders: {0} user name, {1} title, {2} id, {3} old role, {4} new role; the project and
    /// task variants below use the same layout.
    /// </summary>
    private const string MapHierarchyShareChangedAuditMessage = 
        "The user's {0} access type to the {1} ({2}) map was changed from “{3}” to “{4}”  using the “Share access” function.";

    private const string TaskRecorderProjectShareChangedAuditMessage = 
        "The user's {0} access type to the {1} ({2}) project was changed from “{3}” to “{4}”  using the “Share access” function.";

    private const string TaskRecordSeriesShareChangedAuditMessage = 
        "The user's {0} access type to the {1} ({2}) task was changed from “{3}” to “{4}”  using the “Share access” function.";

    /// <summary>
    /// Placeholders: {0} user name, {1} title, {2} id; the project and task variants below use the
    /// same layout.
    /// </summary>
    private const string MapHierarchyShareRevokedAuditMessage = 
        "The user's {0} access to the {1} ({2}) map has been revoked using the “Share access” function.";

    private const string TaskRecorderProjectShareRevokedAuditMessage = 
        "The user's {0} access to the {1} ({2}) project has been revoked using the “Share access” function.";

    private const string TaskRecordSeriesShareRevokedAuditMessage = 
        "The user's {0} access to the {1} ({2}) task has been revoked using the “Share access” function.";

    public async Task<IReadOnlyCollection<ShareUserItem>> GetUserCatalog(CancellationToken cancellationToken = default)
    {
        // Only active users are returned, projected on the server to id, email and display name;
        // no ordering is applied, so the order comes from the database.
        var users = await GenerateUserQuery(dbContext)
            .Select(p => new ShareUserItem
            (
                p.Id,
                p.Email,
                p.DisplayName
            ))
            .ToArrayAsync(cancellationToken);

        return users;
    }

    public async Task<IReadOnlyCollection<ShareGetDto>> GetSharesByEntityKey<TKey, TEntityShare, TEntity, TEntityAccessRequest>(
        TKey entityKey, 
        Expression<Func<TEntity, TKey>> keySelector,
        CancellationToken cancellationToken = default) 
        where TKey : struct, IEquatable<TKey>
        where TEntityShare : EntityShare
        where TEntity: class, IShareable<TEntityShare, TEntityAccessRequest>
        where TEntityAccessRequest : EntityAccessRequest
    {
        // The existence check is a separate query, so an entity that exists but has no shares
        // returns an empty array instead of NotFound.
        var hasEntity = await dbContext.Set<TEntity>().AnyAsync(ShareHelper.BuildEqualityFilterPredicate(entityKey, keySelector), cancellationToken);
        
        if (!hasEntity)
        {
            throw new NotFoundException(localizer["EntityNotFound"]);
        }

        // SelectMany flattens the matched entity's shares, ordered newest first by SharedAt. The
        // inner join with active users drops any share whose recipient is inactive or has no user
        // row.
        var shares = await dbContext.Set<TEntity>()
            .Where(ShareHelper.BuildEqualityFilterPredicate(entityKey, keySelector))
            .SelectMany(p => p.Shares)
            .OrderByDescending(p => p.SharedAt)
            .Join(
                GenerateUserQuery(dbContext),
                p => p.SharedTo,
                u => u.Id,
                (p, u) => new ShareGetDto
                (
                    p.Id,
                    u.Id,
                    p.Role
                )
            )
            .ToArrayAsync(cancellationToken);

        return shares;
    }

    public async Task ShareEntity<TKey, TEntityShare, TEntity, TEntityAccessRequest>(
        TKey entityKey, 
        string userId,
        EntityShareToUsersDto dto,
        Expression<Func<TEntity, TKey>> keySelector,
        CancellationToken cancellationToken = default)
        where TKey : struct, IEquatable<TKey>
        where TEntityShare : EntityShare
        where TEntity: class, IShareable<TEntityShare, TEntityAccessRequest>
        where TEntityAccessRequest : EntityAccessRequest
    {
        // An empty recipient list is rejected before any database work.
        if (dto.UserIds.IsEmpty())
        {
            throw new BusinessValidationException(localizer["UserIdsIsEmpty"]);
        }

        // Only distinct ids count toward the limit of 15, so [a, a, b] counts as 2.
        if (dto.UserIds.Distinct().Count() > 15)
        {
            throw new BusinessValidationException(localizer["TooManyUsers"]);
        }

        // Shares and access requests are loaded and tracked because the loop below reads and edits
        // both collections in memory, and SaveChangesAsync persists those edits.
        var entity = await dbContext.Set<TEntity>()
            .Include(p => p.Shares)
            .Include(p => p.AccessRequests)
            .FirstOrDefaultAsync(ShareHelper.BuildEqualityFilterPredicate(entityKey, keySelector), cancellationToken)
                ?? throw new NotFoundException(localizer["EntityNotFound"]);

        // The set removes duplicate ids, so each recipient is handled once.
        var uniqueUserIds = dto.UserIds.ToHashSet();
        // The display name falls back to email when DisplayName is null; this name is used only in
        // audit text.
        var existUsers = await GenerateUserQuery(dbContext)
            .Where(p => uniqueUserIds.Contains(p.Id))
            .Select(p => new
            {
                Id = p.Id,
                Name = p.DisplayName ?? p.Email
            })
            .ToArrayAsync(cancellationToken);

        var existUserIds = existUsers
            .Select(p => p.Id)
            .ToArray();

        // Requested ids without an active user row are collected. For example, a request for {a,
        // b, c} with only a and c active yields b. The whole request then fails before anything
        // changes.
        var missingUserIds = uniqueUserIds
            .Where(p => !existUserIds.Contains(p))
            .ToArray();

        if (missingUserIds.NotEmpty())
        {
            throw new NotFoundException(string.Format(localizer["FollowingUsersNotFound {0}"], string.Join(", ", missingUserIds)));
        }

        // One timestamp is taken, so every share written by this request has the same SharedAt.
        var now = DateTime.UtcNow;

        // The loop walks the ids returned from the database, not the request, so its order follows
        // the query result.
        foreach (var shareTo in existUserIds)
        {
            var share = entity.Shares
                .FirstOrDefault(p => p.SharedTo == shareTo);

            // HasFlag(p.Role) is true only when dto.Role contains every flag of the requested
            // role. A pending request for a role beyond the grant stays, and only the first match
            // per user is removed.
            var accessRequest = entity.AccessRequests
                .FirstOrDefault(p => p.RequestedBy == shareTo && dto.Role.HasFlag(p.Role));

            if (accessRequest is not null)
            {
                entity.AccessRequests.Remove(accessRequest);
            }
            
            // A missing share is created through IShareToUser with userId as the sharer. An
            // existing share gets the new role and time, but its SharedBy is left as is here.
            if (share is null)
            {
                ((IShareToUser)entity).ShareTo(userId, shareTo, dto.Role);
            }
            else
            {
                share.Role = dto.Role;
                share.SharedAt = now;
            }
        }

        // The resource type is read from the entity's first share. The check runs before
        // SaveChangesAsync, so a disallowed role throws and this call saves none of the edits made
        // above.
        EnsureRoleAllowed(
            dto.Role, 
            entity.Shares.First().AccessRuleResourceType);
        
        // Share changes and removed access requests are written together in one save.
        await dbContext.SaveChangesAsync(cancellationToken);

        // Both strings are built from the same array in the same order, so the nth id and the nth
        // name belong to the same user.
        var userIdsString = string.Join(", ", existUsers.Select(p => p.Id));
        var userNamesString = string.Join(", ", existUsers.Select(p => p.Name));

        // Audit runs only after a successful save; LogAccessGranted takes its type arguments in a
        // different order than this method.
        await LogAccessGranted<TKey, TEntityShare, TEntityAccessRequest, TEntity>(
            entityKey, 
            entity, 
            userIdsString, 
            userNamesString, 
            dto.Role,
            cancellationToken);
    }

    /// <summary>
    /// Business process shares have their own set and there is no existence check, so an unknown id
    /// simply yields an empty array.
    /// </summary>
    public async Task<IReadOnlyCollection<ShareGetDto>> GetBusinessProcessShares(
        Guid businessProcessId,
        CancellationToken cancellationToken = default)
    {
        var shares = await dbContext.BusinessProcessShares
            .Where(p => p.BusinessProcessId == businessProcessId)
            .OrderByDescending(p => p.SharedAt)
            .Join(
                GenerateUserQuery(dbContext),
                p => p.SharedTo,
                u => u.Id,
                (p, u) => new ShareGetDto
                (
                    p.Id,
                    u.Id,
                    p.Role
                )
            )
            .ToArrayAsync(cancellationToken);

        return shares;
    }
    
    /// <summary>
    /// Uses the same validation as ShareEntity, but the role is checked up front against the fixed
    /// BusinessProcess resource type, and no access requests are touched.
    /// </summary>
    public async Task ShareBusinessProcess(
        Guid businessProcessId, 
        string sharedBy,
        EntityShareToUsersDto dto,
        CancellationToken cancellationToken = default)
    {
        if (dto.UserIds.IsEmpty())
        {
            throw new BusinessValidationException(localizer["UserIdsIsEmpty"]);
        }

        if (dto.UserIds.Distinct().Count() > 15)
        {
            throw new BusinessValidationException(localizer["TooManyUsers"]);
        }

        // The role is checked before any query, so a disallowed role fails fast without touching
        // the database.
        EnsureRoleAllowed(dto.Role, AccessRuleResourceType.BusinessProcess);

        var uniqueUserIds = dto.UserIds.ToHashSet();
        var existUsers = await GenerateUserQuery(dbContext)
            .Where(p => uniqueUserIds.Contains(p.Id))
            .Select(p => new
            {
                Id = p.Id,
                Name = p.DisplayName ?? p.Email
            })
            .ToArrayAsync(cancellationToken);

        var existUserIds = existUsers
            .Select(p => p.Id)
            .ToArray();

        var missingUserIds = uniqueUserIds
            .Where(p => !existUserIds.Contains(p))
            .ToArray();

        if (missingUserIds.NotEmpty())
        {
            throw new NotFoundException(string.Format(localizer["FollowingUsersNotFound {0}"], string.Join(", ", missingUserIds)));
        }

        // All existing shares for the process are loaded and tracked, so updates in the loop are
        // saved without an explicit Update call.
        var shares = await dbContext.BusinessProcessShares
            .Where(p => p.BusinessProcessId == businessProcessId)
            .ToListAsync(cancellationToken);
        
        var now = DateTime.UtcNow;

        foreach (var shareTo in existUserIds)
        {
            var share = shares
                .FirstOrDefault(p => p.SharedTo == shareTo);

            if (share is null)
            {
                // A new row is added only for users with no share yet, which keeps one share per
                // user per process.
                dbContext.BusinessProcessShares.Add(new BusinessProcessShare
                {
                    BusinessProcessId = businessProcessId,
                    Role = dto.Role,
                    SharedBy = sharedBy,
                    SharedTo = shareTo,
                    SharedAt = now
                });
            }
            else
            {
                share.Role = dto.Role;
                share.SharedAt = now;
                // Unlike ShareEntity, re-sharing here also overwrites SharedBy with the current
                // sharer.
                share.SharedBy = sharedBy;
            }
        }

        await dbContext.SaveChangesAsync(cancellationToken);
        
        var userIdsString = string.Join(", ", existUsers.Select(p => p.Id));
        var userNamesString = string.Join(", ", existUsers.Select(p => p.Name));

        // The message carries the business process id only, because
        // BusinessProcessAccessGrantedAuditMessage has no title slot.
        await securityAuditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>
        {
            Action = SecurityLoggableAction.ShareAccessGranted,
            ActionResult = AuditOperationResult.Success,
            Resource = "User",
            ResourceId = userIdsString,
            Message = string.Format(
                BusinessProcessAccessGrantedAuditMessage, 
                userNamesString,
                dto.Role.ToString(),
                businessProcessId),
            Payload = new 
            { 
                UserNames = userNamesString
            }
        }, cancellationToken);
    }

    /// <summary>
    /// The method is idempotent for an exact Owner share. Only a share whose role equals Owner
    /// counts, so a share to the same user with another role does not stop a new owner row being
    /// added. No audit entry is written.
    /// </summary>
    public async Task GrantBusinessProcessOwner(Guid businessProcessId, string ownerUserId, CancellationToken cancellationToken = default)
    {
        var exists = await dbContext.BusinessProcessShares
            .AnyAsync(p => p.BusinessProcessId == businessProcessId && p.SharedTo == ownerUserId && p.Role == AccessRole.Owner, cancellationToken);
        if (exists) return;

        // The owner shares to itself, so SharedBy and SharedTo are the same user.
        dbContext.BusinessProcessShares.Add(new BusinessProcessShare
        {
            BusinessProcessId = businessProcessId,
            Role = AccessRole.Owner,
            SharedBy = ownerUserId,
            SharedTo = ownerUserId,
            SharedAt = DateTime.UtcNow
        });
        await dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The share is loaded from the base EntityShares set, so any concrete share type can be
    /// updated by id; the concrete type later picks the access request set and the audit message.
    /// </summary>
    public async Task Update(
        UserDto user,
        Guid shareId,
        ShareUpdateDto dto,
        CancellationToken cancellationToken = default)
    {
        var share = await dbContext.EntityShares
                .FirstOrDefaultAsync(p => p.Id == shareId, cancellationToken) 
            ?? throw new NotFoundException(localizer["ShareNotFound"]);

        // Edit access is checked before any change, so an unauthorised caller throws without
        // modifying the tracked share.
        await EnsureHasEditAccess(user, share, cancellationToken);

        // The role is validated against the share's own resource type, so the allowed roles differ
        // per kind of entity.
        EnsureRoleAllowed(dto.Role, share.AccessRuleResourceType);

        // The old role is captured before the overwrite because the audit message reports both
        // roles.
        var oldRole = share.Role;
        
        share.Role = dto.Role;
        share.SharedAt = DateTime.UtcNow;
        share.SharedBy = user.Id.ToString();
        
        // When the new role includes the Owner flag, the recipient's pending access request on the
        // same entity is removed, looked up in the request set that matches the share's concrete
        // type.
        if (dto.Role.HasFlag(AccessRole.Owner))
        {
            // The query stays null for share types not listed below, and then no request is
            // removed.
            IQueryable<EntityAccessRequest>? accessRequestQuery = null;

            if (share is MapShare mapShare)
            {
                accessRequestQuery = dbContext.MapAccessRequests
                    .Where(p => p.MapId == mapShare.MapId);
            } 
            else if (share is PropertyTemplateShare propertyTemplateShare)
            {
                accessRequestQuery = dbContext.PropertyTemplateAccessRequests
                    .Where(p => p.PropertyTemplateId == propertyTemplateShare.PropertyTemplateId);
            }
            else if (share is DataSetShare dataSetShare)
            {
                accessRequestQuery = dbContext.DataSetAccessRequests
                    .Where(p => p.DataSetId == dataSetShare.DataSetId);
            }
            else if (share is TaskRecordSeriesShare taskRecordSeriesShared)
            {
                accessRequestQuery = dbContext.TaskRecordSeriesAccessRequests
                    .Where(p => p.TaskRecordSeriesId == taskRecordSeriesShared.TaskRecordSeriesId);
            }
            else if (share is TaskRecorderProjectShare taskRecorderProjectShare)
            {
                accessRequestQuery = dbContext.TaskRecorderProjectAccessRequests
                    .Where(p => p.TaskRecorderProjectId == taskRecorderProjectShare.TaskRecorderProjectId);
            }

            if (accessRequestQuery is not null)
            {
                // Only the first request by the recipient is removed, with no check on the
                // requested role.
                var accessRequest = await accessRequestQuery.FirstOrDefaultAsync(p => p.RequestedBy == share.SharedTo, cancellationToken);

                if (accessRequest is not null)
                {
                    // The removal goes through the base EntityAccessRequests set and is saved
                    // together with the role change.
                    dbContext.EntityAccessRequests.Remove(accessRequest);
                }
            }
        }
        
        await dbContext.SaveChangesAsync(cancellationToken);

        // The name is looked up after saving. It falls back to email, then to "-" when the
        // recipient is inactive or has no user row.
        var changedUserName = await GenerateUserQuery(dbContext)
            .Where(p => p.Id == share.SharedTo)
            .Select(p => p.DisplayName ?? p.Email)
            .FirstOrDefaultAsync(cancellationToken) ?? "-";

        // An audit entry is written only for map, task recorder project and task series shares;
        // LogAccessChanged returns silently for other types.
        await LogAccessChanged(share, changedUserName, oldRole, dto.Role, cancellationToken);
    }

    public async Task Delete(
        UserDto user,
        Guid shareId, 
        CancellationToken cancellationToken = default)
    {
        // The share is loaded first because both the access check and the audit message need its
        // type, entity id and recipient.
        var share = await dbContext.EntityShares
                .FirstOrDefaultAsync(p => p.Id == shareId, cancellationToken) 
            ?? throw new NotFoundException(localizer["ShareNotFound"]);
        
        // Edit access is checked before removal, so an unauthorised caller leaves the share in
        // place.
        await EnsureHasEditAccess(user, share, cancellationToken);
        
        // After the save the share object is still in memory, so its SharedTo and entity ids
        // remain usable for the audit below.
        dbContext.EntityShares.Remove(share);
        
        await dbContext.SaveChangesAsync(cancellationToken);

        // The recipient's name is still found after deletion, because only the share row was
        // removed.
        var revokedUserName = await GenerateUserQuery(dbContext)
            .Where(p => p.Id == share.SharedTo)
            .Select(p => p.DisplayName ?? p.Email)
            .FirstOrDefaultAsync(cancellationToken) ?? "-";

        await LogAccessRevoked(share, revokedUserName, cancellationToken);
    }

    #region Private methods

    /// <summary>
    /// The caller must hold the maximum role defined for the share's resource type on the shared
    /// entity, identified by EntityIdAsString; any lesser access throws AccessValidationException.
    /// </summary>
    private async Task EnsureHasEditAccess(
        UserDto user,
        EntityShare share,
        CancellationToken cancellationToken = default)
    {
        var hasAccess = await accessEvaluationService.AreResourcesAccessible(
            user, 
            share.AccessRuleResourceType, 
            AccessRoleConstants.GetMaxAccessRole(share.AccessRuleResourceType), 
            [share.EntityIdAsString], 
            cancellationToken);

        if (!hasAccess)
        {
            throw new AccessValidationException();
        }
    }

    /// <summary>
    /// Rejects roles that AccessRoleConstants does not permit for the given resource type, raising
    /// a localized business validation error.
    /// </summary>
    private void EnsureRoleAllowed(AccessRole role, AccessRuleResourceType resourceType)
    {
        if (!AccessRoleConstants.IsAllowedRole(role, resourceType))
        {
            throw new BusinessValidationException(localizer["InvalidAccessRuleResourceRole"]);
        }
    }

    /// <summary>
    /// ExecuteDeleteAsync deletes on the server at once, bypassing the change tracker and
    /// SaveChangesAsync, and writes no audit entry. It covers every EntityShares row sent to this
    /// user.
    /// </summary>
    public async Task DeleteUserAllShares(string userId, CancellationToken cancellationToken = default)
    {
        await dbContext.EntityShares
            .Where(p => p.SharedTo == userId)
            .ExecuteDeleteAsync(cancellationToken);
    }

    /// <summary>
    /// Public and static so code outside this service can apply the same active-user filter; every
    /// user query here starts from it.
    /// </summary>
    public static IQueryable<ApplicationUser> GenerateUserQuery(PSDatabaseContext dbContext)
    {
        return dbContext.Users
            .Where(p => p.Inactive == false);
    }
    
    /// <summary>
    /// Returns "-" when the map does not exist, so the audit text always has a title.
    /// </summary>
    private async Task<string> GetMapTitle(Guid mapId, CancellationToken cancellationToken)
    {
        var title = await dbContext.Maps
            .Where(p => p.Id == mapId)
            .Select(p => p.Title)
            .FirstOrDefaultAsync(cancellationToken);
        
        return title ?? "-";
    }
    
    /// <summary>
    /// Same fallback as GetMapTitle, reading the project's Name.
    /// </summary>
    private async Task<string> GetTaskRecorderProjectTitle(Guid taskRecorderProjectId, CancellationToken cancellationToken)
    {
        var projectName = await dbContext.TaskRecorderProjects
            .Where(p => p.Id == taskRecorderProjectId)
            .Select(p => p.Name)
            .FirstOrDefaultAsync(cancellationToken);
        
        return projectName ?? "-";
    }
    
    /// <summary>
    /// Task series use an int key, unlike the Guid keys of maps and projects.
    /// </summary>
    private async Task<string> GetTaskRecordSeriesTitle(int taskRecordSeriesId, CancellationToken cancellationToken)
    {
        var taskName = await dbContext.TaskRecordSeriesList
            .Where(p => p.Id == taskRecordSeriesId)
            .Select(p => p.Title)
            .FirstOrDefaultAsync(cancellationToken);
        
        return taskName ?? "-";
    }
    
    /// <summary>
    /// The audit message is picked by the entity's runtime type. The map title is re-read from the
    /// database, while project and task series titles come from the loaded entity. entityKey is
    /// printed as the id.
    /// </summary>
    private async Task LogAccessGranted<TKey, TEntityShare, TEntityAccessRequest, TEntity>(
        TKey entityKey,
        TEntity entity,
        string grantedUserIds,
        string grantedUserNames,
        AccessRole grantedRole,
        CancellationToken cancellationToken)
        where TKey : struct, IEquatable<TKey>
        where TEntityShare : EntityShare
        where TEntityAccessRequest : EntityAccessRequest
        where TEntity: class, IShareable<TEntityShare, TEntityAccessRequest>
    {
        string auditMessage;

        // The map branch queries the title by map.Id rather than reading it from the tracked
        // entity.
        if (entity is Map map)
        {
            var entityTitle = await GetMapTitle(map.Id, cancellationToken);

            auditMessage = string.Format(
                MapAccessGrantedAuditMessage,
                grantedUserNames,
                grantedRole.ToString(),
                entityTitle,
                entityKey);
        }
        else if (entity is TaskRecorderProject taskRecorderProject)
        {
            auditMessage = string.Format(
                TaskRecorderProjectAccessGrantedAuditMessage,
                grantedUserNames,
                grantedRole.ToString(),
                taskRecorderProject.Name,
                entityKey);
        }
        else if (entity is TaskRecordSeries taskRecordSeries)
        {
            auditMessage = string.Format(
                TaskRecordSeriesAccessGrantedAuditMessage,
                grantedUserNames,
                grantedRole.ToString(),
                taskRecordSeries.Title,
                entityKey);
        }
        else
        {
            // Entity types other than map, project and task series are shared without an audit
            // entry.
            return;
        }
            
        // ResourceId holds the comma-joined ids of every recipient, so one entry covers the whole
        // grant.
        await securityAuditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>
        {
            Action = SecurityLoggableAction.ShareAccessGranted,
            ActionResult = AuditOperationResult.Success,
            Resource = "User",
            ResourceId = grantedUserIds,
            Message = auditMessage,
            Payload = new 
            { 
                UserNames = grantedUserNames
            }
        }, cancellationToken);
    }
    
    /// <summary>
    /// The message is picked by the concrete share type, and the title is read from the database by
    /// the share's entity id.
    /// </summary>
    private async Task LogAccessChanged(
        EntityShare share, 
        string changedUserName, 
        AccessRole oldRole, 
        AccessRole newRole,
        CancellationToken cancellationToken)
    {
        string auditMessage;
        
        if (share is MapShare mapShare)
        {
            var mapTitle = await GetMapTitle(mapShare.MapId, cancellationToken);
            
            auditMessage = string.Format(
                MapHierarchyShareChangedAuditMessage,
                changedUserName,
                mapTitle,
                mapShare.MapId,
                oldRole.ToString(),
                newRole.ToString());
        }
        else if (share is TaskRecorderProjectShare taskRecorderProjectShare)
        {
            var taskRecorderProjectTitle = await GetTaskRecorderProjectTitle(taskRecorderProjectShare.TaskRecorderProjectId, cancellationToken);
            
            auditMessage = string.Format(
                TaskRecorderProjectShareChangedAuditMessage,
                changedUserName,
                taskRecorderProjectTitle,
                taskRecorderProjectShare.TaskRecorderProjectId,
                oldRole.ToString(),
                newRole.ToString());
        }
        else if (share is TaskRecordSeriesShare taskRecordSeriesShare)
        {
            var taskRecordSeriesTitle = await GetTaskRecordSeriesTitle(taskRecordSeriesShare.TaskRecordSeriesId, cancellationToken);
            
            auditMessage = string.Format(
                TaskRecordSeriesShareChangedAuditMessage,
                changedUserName,
                taskRecordSeriesTitle,
                taskRecordSeriesShare.TaskRecordSeriesId,
                oldRole.ToString(),
                newRole.ToString());
        }
        else
        {
            // Other share types are changed without an audit entry.
            return;
        }

        // Unlike the grant entry, ResourceId here is the single recipient's id.
        await securityAuditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>
        {
            Action = SecurityLoggableAction.ShareAccessChanged,
            ActionResult = AuditOperationResult.Success,
            Resource = "User",
            ResourceId = share.SharedTo,
            Message = auditMessage,
            Payload = new 
            { 
                UserName = changedUserName
            }
        }, cancellationToken);
    }
    
    /// <summary>
    /// Follows the same dispatch as LogAccessChanged but uses the revoke messages, which carry no
    /// roles.
    /// </summary>
    private async Task LogAccessRevoked(
        EntityShare share, 
        string revokedUserName,
        CancellationToken cancellationToken)
    {
        string auditMessage;
        
        if (share is MapShare mapShare)
        {
            var mapTitle = await GetMapTitle(mapShare.MapId, cancellationToken);
            
            auditMessage = string.Format(
                MapHierarchyShareRevokedAuditMessage,
                revokedUserName,
                mapTitle,
                mapShare.MapId);
        }
        else if (share is TaskRecorderProjectShare taskRecorderProjectShare)
        {
            var taskRecorderProjectTitle = await GetTaskRecorderProjectTitle(taskRecorderProjectShare.TaskRecorderProjectId, cancellationToken);
            
            auditMessage = string.Format(
                TaskRecorderProjectShareRevokedAuditMessage,
                revokedUserName,
                taskRecorderProjectTitle,
                taskRecorderProjectShare.TaskRecorderProjectId);
        }
        else if (share is TaskRecordSeriesShare taskRecordSeriesShare)
        {
            var taskRecordSeriesTitle = await GetTaskRecordSeriesTitle(taskRecordSeriesShare.TaskRecordSeriesId, cancellationToken);
            
            auditMessage = string.Format(
                TaskRecordSeriesShareRevokedAuditMessage,
                revokedUserName,
                taskRecordSeriesTitle,
                taskRecordSeriesShare.TaskRecordSeriesId);
        }
        else
        {
            // Other share types are deleted without an audit entry.
            return;
        }

        // The entry is written after the delete has been saved, so it records a completed
        // revocation.
        await securityAuditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>
        {
            Action = SecurityLoggableAction.ShareAccessRevoked,
            ActionResult = AuditOperationResult.Success,
            Resource = "User",
            ResourceId = share.SharedTo,
            Message = auditMessage,
            Payload = new 
            { 
                UserName = revokedUserName
            }
        }, cancellationToken);
    }

    #endregion
}
