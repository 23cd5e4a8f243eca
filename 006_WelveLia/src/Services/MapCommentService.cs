/*
 * Reads, creates, edits, deletes and resolves comment threads on a map and turns them into view
 * models for display. Each read or write path follows the same steps: load comment rows, collect
 * author IDs from the comment and its replies, look up user names in one query, then load one map
 * projection to test whether each linked node or connector still exists. Threads are at most two
 * levels deep in practice: creating a reply looks at most one level up to find the root and check
 * whether it is resolved. Resolution state on the root decides whether replies may be added,
 * edited or deleted.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.InputModels;
using WelveLia.Projections.Models;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;
using WelveLia.ViewModels;

namespace WelveLia.Services;

/// <summary>
/// Registered as a scoped service, so it shares the request's database context and change tracker
/// across the calls it makes.
/// </summary>
public class MapCommentService :
    Interfaces.IMapCommentService, IScopedService
{
    /// <summary>
    /// Comment rows are written through this context, so entities loaded without AsNoTracking here
    /// are saved by the next SaveChangesAsync.
    /// </summary>
    private readonly PSDatabaseContext _dbContext;
    private readonly IDateTimeProvider _timeProvider;
    private readonly IAccessEvaluationService _accessEvaluationService;
    private readonly INotificationService _notificationService;

    public MapCommentService(
        PSDatabaseContext dbContext,
        IDateTimeProvider timeProvider,
        IAccessEvaluationService accessEvaluationService,
        INotificationService notificationService)
    {
        _dbContext = dbContext;
        _timeProvider = timeProvider;
        _accessEvaluationService = accessEvaluationService;
        _notificationService = notificationService;
    }

    /// <summary>
    /// Gets all root comments with replies for a specific map and branch, including live node/connector existence checks.
    /// </summary>
    public async Task<List<MapCommentViewModel>> GetCommentsAsync(Guid mapId, Guid branchId, CancellationToken ct = default)
    {
        // The branch filter only excludes comments whose creating branch is deleted; comments from
        // every live branch of the map are returned, newest first, while existence checks below
        // use only the given branch's projection.
        var rootComments = await _dbContext.MapComments.AsNoTracking()
            .Include(c => c.Replies)
            .Where(c => c.MapId == mapId && c.ParentCommentId == null && c.CreatedOnBranch.DeletedOn == null)
            .OrderByDescending(c => c.CreatedAt)
            .ToListAsync(ct);

        // Collect all user IDs
        var userIds = rootComments
            .SelectMany(c => new[] { c.AuthorUserId }.Concat(c.Replies.Select(r => r.AuthorUserId)))
            .Distinct()
            .Select(id => id.ToString())
            .ToList();

        // Identity user IDs are strings, so author Guids are turned into strings for the query and
        // parsed back into Guid keys for lookup in ToViewModel.
        var users = await _dbContext.Users.AsNoTracking()
            .Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => Guid.Parse(u.Id), u => (u.UserName!, u.DisplayName), ct);

        // If no projection exists for this map and branch, both ID sets below are empty and every
        // linked element is reported as not existing.
        var map = await _dbContext.Set<MapProjection>().AsNoTracking()
            .FirstOrDefaultAsync(p => p.MapId == mapId && p.BranchId == branchId, ct);
        var existingNodeIds = map?.Nodes.Select(n => n.Id).ToHashSet() ?? [];
        var existingConnectorIds = map?.Connectors.Select(c => c.Id).ToHashSet() ?? [];

        // Replies reuse the same user dictionary, which is why their author IDs were collected
        // above.
        return rootComments.Select(c => ToViewModel(c, users, existingNodeIds, existingConnectorIds)).ToList();
    }

    /// <summary>
    /// Gets a single comment with full thread by comment ID. Includes node/connector existence checks.
    /// </summary>
    public async Task<MapCommentViewModel?> GetCommentAsync(Guid mapId, Guid commentId, Guid branchId, CancellationToken ct = default)
    {
        // Unlike the list query, the match here is by ID and map; the comment may be a reply, in
        // which case its own Replies are usually empty.
        var comment = await _dbContext.MapComments.AsNoTracking()
            .Include(c => c.Replies)
            .FirstOrDefaultAsync(c => c.Id == commentId && c.MapId == mapId && c.CreatedOnBranch.DeletedOn == null, ct);

        if (comment == null)
        {
            return null;
        }

        // Returns null only when no row matches; otherwise the thread is built against the
        // projection of the branchId passed in.
        return await ToViewModelAsync(comment, mapId, branchId, ct);
    }

    /// <summary>
    /// The comment with its replies' authors, and its links checked against the given branch's projection.
    /// </summary>
    private async Task<MapCommentViewModel> ToViewModelAsync(MapComment comment, Guid mapId, Guid branchId, CancellationToken ct)
    {
        // Collect user IDs from comment and all replies
        var userIds = new[] { comment.AuthorUserId }
            .Concat(comment.Replies.Select(r => r.AuthorUserId))
            .Distinct()
            .Select(id => id.ToString())
            .ToList();

        // Unknown users are simply absent from the dictionary; ToViewModel then shows "NotFound"
        // for their names.
        var users = await _dbContext.Users.AsNoTracking()
            .Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => Guid.Parse(u.Id), u => (u.UserName!, u.DisplayName), ct);

        var map = await _dbContext.Set<MapProjection>().AsNoTracking()
            .FirstOrDefaultAsync(p => p.MapId == mapId && p.BranchId == branchId, ct);
        var existingNodeIds = map?.Nodes.Select(n => n.Id).ToHashSet() ?? [];
        var existingConnectorIds = map?.Connectors.Select(c => c.Id).ToHashSet() ?? [];

        return ToViewModel(comment, users, existingNodeIds, existingConnectorIds);
    }

    /// <summary>
    /// Creates a new comment or reply. Enriches with author roles at creation time.
    /// </summary>
    public async Task<MapCommentViewModel> CreateCommentAsync(Guid mapId, Guid branchId, UserDto commentator,
        CreateMapCommentRequest request, CancellationToken ct = default)
    {
        // If replying, validate the parent belongs to this map and its thread is not resolved
        if (request.ParentCommentId != null)
        {
            // Loaded untracked because it is only read for validation and must not be saved with
            // the new comment.
            var parent = await _dbContext.MapComments.AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == request.ParentCommentId, ct);

            // Stops a reply from joining a thread on a different map even when the caller supplies
            // a valid parent ID.
            if (parent is not null && parent.MapId != mapId)
            {
                throw new ArgumentException("Parent comment belongs to another map");
            }

            if (parent is not null)
            {
                // Resolved root comment cannot receive replies
                if (parent.ParentCommentId == null && parent.IsResolved)
                {
                    // Parent is a root here, so its own IsResolved flag is the thread's state.
                    throw new ArgumentException("Cannot reply to a resolved comment");
                }

                // Replying to a reply: the root comment must not be resolved
                if (parent.ParentCommentId != null)
                {
                    // Parent is a reply, so the thread's root is the grandparent; the new reply
                    // still stores the reply as its ParentCommentId.
                    var grandParent = await _dbContext.MapComments.AsNoTracking()
                        .FirstOrDefaultAsync(c => c.Id == parent.ParentCommentId, ct);

                    if (grandParent is not null && grandParent.IsResolved)
                    {
                        throw new ArgumentException("Cannot reply to a resolved comment");
                    }
                }
            }
        }

        // Determine author roles using access evaluation service
        var authorRoles = await DetermineAuthorRolesAsync(mapId, commentator, ct);

        // Roles are captured once and stored, so later permission changes do not alter how an
        // existing comment shows its author.
        var comment = new MapComment
        {
            Id = Guid.NewGuid(),
            MapId = mapId,
            CreatedOnBranchId = branchId,
            AuthorUserId = commentator.Id,
            Text = request.Text,
            LinkedElements = request.LinkedElements?.Select(e => new CommentLinkedElement
            {
                ElementId = e.ElementId,
                ElementType = e.ElementType
            }).ToList() ?? [],
            StartX = request.StartX,
            StartY = request.StartY,
            EndX = request.EndX,
            EndY = request.EndY,
            ParentCommentId = request.ParentCommentId,
            CreatedAt = _timeProvider.UtcNow,
            AuthorRoles = authorRoles,
            ApprovalActionType = request.ApprovalActionType,
            ApprovalActionPayloadJson = request.ApprovalActionPayloadJson
        };

        // The comment is saved before notifications are sent, so the participant query below
        // already includes its author.
        await _dbContext.MapComments.AddAsync(comment, ct);
        await _dbContext.SaveChangesAsync(ct);

        // Send notifications
        if (request.ParentCommentId != null)
        {
            // Starts from the direct parent; if that parent is itself a reply, its own parent is
            // used so the whole thread is notified.
            var rootCommentId = request.ParentCommentId.Value;
            var rootComment = await _dbContext.MapComments.AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == request.ParentCommentId, ct);

            if (rootComment != null && rootComment.ParentCommentId != null)
            {
                rootCommentId = rootComment.ParentCommentId.Value;
            }

            // Collects the root's author and every direct reply's author. Example: root by A,
            // replies by B and C, new reply by B gives [A, B, C], and B is then removed as the
            // commentator.
            var participantUserIds = await _dbContext.MapComments.AsNoTracking()
                .Where(c => c.ParentCommentId == rootCommentId || c.Id == rootCommentId)
                .Select(c => c.AuthorUserId)
                .Distinct()
                .ToListAsync(ct);

            var notifyUsers = participantUserIds.Where(id => id != commentator.Id).ToList();

            if (notifyUsers.Count > 0)
            {
                // A missing map leaves the title null, which is sent as an empty string.
                var mapTitle = await _dbContext.Maps.AsNoTracking()
                    .Where(m => m.Id == mapId)
                    .Select(m => m.Title)
                    .FirstOrDefaultAsync(ct);

                // Long text is cut for the notification: a 250-character text becomes its first
                // 200 characters plus "...", while a text of exactly 200 is sent unchanged.
                await _notificationService.AddNotification(new NotificationCreateRequest
                {
                    Type = NotificationType.Comment,
                    Title = mapTitle ?? string.Empty,
                    Description = request.Text.Length > 200 ? request.Text[..200] + "..." : request.Text,
                    Identificator = mapId,
                    InitiatorUserId = commentator.Id,
                    ToUsers = notifyUsers
                });
            }
        }

        // Get user info for return
        var commentatorInfo = await _dbContext.Users.AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == commentator.Id.ToString(), ct);

        // Only the commentator is looked up because a new comment has no replies yet.
        var users = new Dictionary<Guid, (string userName, string displayName)>();
        if (commentatorInfo != null)
        {
            users[commentator.Id] = (commentatorInfo.UserName!, commentatorInfo.DisplayName);
        }

        // Existence checks use the branch the comment was posted on, the same branchId stored as
        // CreatedOnBranchId.
        var map = await _dbContext.Set<MapProjection>().AsNoTracking()
            .FirstOrDefaultAsync(p => p.MapId == mapId && p.BranchId == branchId, ct);
        var existingNodeIds = map?.Nodes.Select(n => n.Id).ToHashSet() ?? [];
        var existingConnectorIds = map?.Connectors.Select(c => c.Id).ToHashSet() ?? [];

        return ToViewModel(comment, users, existingNodeIds, existingConnectorIds);
    }

    /// <summary>
    /// Updates a comment's text. Only author can update.
    /// </summary>
    public async Task<MapCommentViewModel?> UpdateCommentAsync(Guid mapId, Guid commentId, Guid userId,
        UpdateMapCommentRequest request, CancellationToken ct = default)
    {
        // Loaded with tracking so that setting Text and EditedAt below is written by
        // SaveChangesAsync.
        var comment = await _dbContext.MapComments
            .Include(c => c.Replies)
            .FirstOrDefaultAsync(c => c.Id == commentId && c.MapId == mapId, ct);

        if (comment == null)
        {
            return null;
        }

        // Returns null both for a missing comment and for a non-author, so callers cannot tell the
        // two apart.
        if (comment.AuthorUserId != userId)
        {
            return null; // Not authorized
        }

        // Resolved root comments on a published branch cannot be edited
        if (comment.ParentCommentId == null && comment.IsResolved)
        {
            // Resolved roots are locked only if some published version was made from the branch
            // the comment was created on; otherwise a resolved comment can still be edited.
            var mapWithPublish = await _dbContext.PublishedVersions.AnyAsync(pv => pv.SourceBranchId == comment.CreatedOnBranchId, ct);
            if (mapWithPublish)
            {
                throw new ArgumentException("Cannot edit a resolved comment on a published branch");
            }
        }

        // Replies of resolved comments cannot be edited
        if (comment.ParentCommentId != null)
        {
            // The direct parent is checked; for a reply to a reply this is another reply, whose
            // own IsResolved flag is read.
            var parent = await _dbContext.MapComments.AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == comment.ParentCommentId, ct);
            if (parent is not null && parent.IsResolved)
            {
                throw new ArgumentException("Cannot edit a reply of a resolved comment");
            }
        }

        // EditedAt is set on every accepted update, even if the text did not change.
        comment.Text = request.Text;
        comment.EditedAt = _timeProvider.UtcNow;

        await _dbContext.SaveChangesAsync(ct);

        // Get user info for return. Existence checks use the projection of the branch the comment
        // was created on.
        return await ToViewModelAsync(comment, mapId, comment.CreatedOnBranchId, ct);
    }

    /// <summary>
    /// Deletes a comment together with its loaded replies. Only author can delete.
    /// </summary>
    public async Task<bool> DeleteCommentAsync(Guid mapId, Guid commentId, Guid userId, CancellationToken ct = default)
    {
        // Replies are included so the removed comment's children are loaded into the context with
        // it.
        var comment = await _dbContext.MapComments
            .Include(c => c.Replies)
            .FirstOrDefaultAsync(c => c.Id == commentId && c.MapId == mapId, ct);

        if (comment == null)
        {
            return false;
        }

        // A false result means either no match or a different author, the same as a missing
        // comment.
        if (comment.AuthorUserId != userId)
        {
            return false; // Not authorized
        }

        // Resolved root comments on a published branch cannot be deleted
        if (comment.ParentCommentId == null && comment.IsResolved)
        {
            // Same publish check as in UpdateCommentAsync, keyed on the comment's creating branch.
            var mapWithPublish = await _dbContext.PublishedVersions.AnyAsync(pv => pv.SourceBranchId == comment.CreatedOnBranchId, ct);
            if (mapWithPublish)
            {
                throw new ArgumentException("Cannot delete a resolved comment on a published branch");
            }
        }

        // Replies of resolved comments cannot be deleted
        if (comment.ParentCommentId != null)
        {
            var parent = await _dbContext.MapComments.AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == comment.ParentCommentId, ct);
            if (parent is not null && parent.IsResolved)
            {
                throw new ArgumentException("Cannot delete a reply of a resolved comment");
            }
        }

        // Removal and save happen only after all author and resolution checks have passed.
        _dbContext.MapComments.Remove(comment);
        await _dbContext.SaveChangesAsync(ct);

        return true;
    }

    /// <summary>
    /// Marks a root comment as resolved or unresolved and records who resolved it and when.
    /// </summary>
    public async Task<MapCommentViewModel?> ResolveCommentAsync(Guid mapId, Guid commentId, Guid userId,
        bool isResolved, CancellationToken ct = default)
    {
        // Tracked load so the resolution fields below are persisted.
        var comment = await _dbContext.MapComments
            .Include(c => c.Replies)
            .FirstOrDefaultAsync(c => c.Id == commentId && c.MapId == mapId, ct);

        if (comment is null)
            return null;

        // Replies carry no resolution state of their own; only a thread's root can be marked.
        if (comment.ParentCommentId != null)
        {
            throw new ArgumentException("Only root comments can be resolved");
        }

        // Unresolving clears ResolvedByUserId and ResolvedAt, so they are set only while
        // IsResolved is true.
        comment.IsResolved = isResolved;
        comment.ResolvedByUserId = isResolved ? userId : null;
        comment.ResolvedAt = isResolved ? _timeProvider.UtcNow : null;
        await _dbContext.SaveChangesAsync(ct);

        var userIds = new[] { comment.AuthorUserId }
            .Concat(comment.Replies.Select(r => r.AuthorUserId))
            .Distinct()
            .Select(id => id.ToString())
            .ToList();

        var users = await _dbContext.Users.AsNoTracking()
            .Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => Guid.Parse(u.Id), u => (u.UserName!, u.DisplayName), ct);

        // This projection lookup filters by map only, so the first matching projection of any
        // branch is used for the existence checks.
        var map = await _dbContext.Set<MapProjection>().AsNoTracking()
            .FirstOrDefaultAsync(p => p.MapId == comment.MapId, ct);
        var existingNodeIds = map?.Nodes.Select(n => n.Id).ToHashSet() ?? [];
        var existingConnectorIds = map?.Connectors.Select(c => c.Id).ToHashSet() ?? [];

        return ToViewModel(comment, users, existingNodeIds, existingConnectorIds);
    }

    /// <summary>
    /// Determines author roles by probing access to all relevant permissions.
    /// </summary>
    private async Task<CommentAuthorRole> DetermineAuthorRolesAsync(Guid mapId, UserDto author, CancellationToken ct)
    {
        // Roles are flags, so a user can end up with several, for example Owner | Editor |
        // Approver.
        var roles = CommentAuthorRole.None;

        // Check effective permissions
        var canManage = await _accessEvaluationService.IsResourceAccessible(
            author, AccessRuleResourceType.Map, AccessRole.FullAccess, mapId.ToString(), ct);
        // FullAccess on the map maps to the Owner flag.
        if (canManage)
            roles |= CommentAuthorRole.Owner;

        var canEdit = await _accessEvaluationService.IsResourceAccessible(
            author, AccessRuleResourceType.Map, AccessRole.Editor, mapId.ToString(), ct);
        if (canEdit)
            roles |= CommentAuthorRole.Editor;

        // Check if user is an approver in any stage of any approval process for this map
        var isApprover = await _dbContext.ApprovalProcesses
            .Where(ap => ap.MapId == mapId)
            .Select(ap => ap.ApprovalTemplate)
            .SelectMany(ap => ap.Stages)
            .AnyAsync(stage => stage.Approvers.Any(a => a.ApproverId == author.Id), ct);

        // The query walks approval processes of the map, then their templates' stages, and matches
        // the author against each stage's approvers.
        if (isApprover)
            roles |= CommentAuthorRole.Approver;

        return roles;
    }

    /// <summary>
    /// Converts entity to view model with author info.
    /// </summary>
    private static MapCommentViewModel ToViewModel(MapComment comment,
        Dictionary<Guid, (string userName, string displayName)> users,
        HashSet<Guid> existingNodeIds,
        HashSet<Guid> existingConnectorIds)
    {
        // Authors missing from the dictionary show as "NotFound" for both name fields instead of
        // failing.
        var (userName, displayName) = users.TryGetValue(comment.AuthorUserId, out var user) ? user : ("NotFound", "NotFound");

        // ElementExists treats every element that is not a Node as a connector, so only the two ID
        // sets decide existence.
        var viewModel = new MapCommentViewModel
        {
            Id = comment.Id,
            MapId = comment.MapId,
            CreatedOnBranchId = comment.CreatedOnBranchId,
            AuthorUserId = comment.AuthorUserId,
            AuthorUserName = userName,
            AuthorDisplayName = displayName,
            Text = comment.Text,
            LinkedElements = comment.LinkedElements.Select(e => new LinkedElementViewModel
            {
                ElementId = e.ElementId,
                ElementType = e.ElementType,
                ElementExists = e.ElementType == CommentElementType.Node
                    ? existingNodeIds.Contains(e.ElementId)
                    : existingConnectorIds.Contains(e.ElementId)
            }).ToList(),
            StartX = comment.StartX,
            StartY = comment.StartY,
            EndX = comment.EndX,
            EndY = comment.EndY,
            ParentCommentId = comment.ParentCommentId,
            CreatedAt = comment.CreatedAt,
            EditedAt = comment.EditedAt,
            AuthorRoles = comment.AuthorRoles.ToString("F").Split(", ", StringSplitOptions.RemoveEmptyEntries),
            IsResolved = comment.IsResolved,
            ResolvedByUserId = comment.ResolvedByUserId,
            ResolvedAt = comment.ResolvedAt,
            ApprovalActionType = comment.ApprovalActionType,
            ApprovalActionPayload = DeserializeActionPayload(comment.ApprovalActionPayloadJson),
            Section = comment.Section,
            Replies = comment.Replies?.OrderBy(r => r.CreatedAt)
                .Select(r => ToViewModel(r, users, existingNodeIds, existingConnectorIds)).ToList() ?? []
        };

        return viewModel;
    }

    /// <summary>
    /// Turns the stored JSON into a JsonElement for the view model; null or empty input, and JSON
    /// that fails to parse, both give null.
    /// </summary>
    private static object? DeserializeActionPayload(string? json)
    {
        if (string.IsNullOrEmpty(json))
            return null;

        try
        {
            return JsonSerializer.Deserialize<JsonElement>(json);
        }
        catch
        {
            return null;
        }
    }
}
