/*
 * Builds a user's process map dashboard: the top-level spaces they can reach and, when approval is
 * enabled, maps grouped by approval state. Favorite map ids are loaded once and passed to both
 * builders. Each builder queries maps through the database context and then keeps only those the
 * access evaluation service returns. Spaces are built first, and the approval overview reuses them
 * to name each map's parent space, so it only names spaces the user can see. Within each returned
 * list, favorites sort first.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Common.Extensions;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.ViewModels;
using WelveLia.Services.Share;
using WelveLia.Shared.Extensions;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.ProcessMapDashboard;

/// <summary>
/// Every query is awaited before the next one starts, because a single EF Core context does not
/// support parallel operations.
/// </summary>
public class ProcessMapDashboardService(
    PSDatabaseContext dbContext,
    ISettingsService settingsService,
    IAccessEvaluationService accessEvaluationService,
    IShareAccessEvaluationService shareAccessEvaluationService,
    ILogger<ProcessMapDashboardService> logger)
    : IProcessMapDashboardService, IScopedService
{
    /// <summary>
    /// If no space is visible, the approval queries are skipped and only the empty space list is
    /// returned.
    /// </summary>
    public async Task<ProcessMapDashboardsDto> GetAllDashboards(UserDto user, CancellationToken cancellationToken = default)
    {
        var userFavoriteMapIds = await GetUserFavoriteMapIds(user, cancellationToken);
        var spaces = await GetSpacesDashboard(user, userFavoriteMapIds, cancellationToken);

        if (spaces.IsEmpty())
        {
            return ProcessMapDashboardsDto.OnlySpaces(spaces);
        }

        var approvalDashboard = await GetApprovalOverview(user, userFavoriteMapIds, spaces, cancellationToken);

        return new ProcessMapDashboardsDto(
            spaces,
            approvalDashboard.Approvals, 
            approvalDashboard.NeedsRevision, 
            approvalDashboard.ReadyToPublish);
    }

    /// <summary>
    /// Public entry point for spaces alone; it loads favorites itself instead of taking them from a
    /// caller.
    /// </summary>
    public async Task<IReadOnlyCollection<SpaceDashboardDto>> GetSpacesDashboard(UserDto user, CancellationToken cancellationToken = default)
    {
        var favoriteMapIds = await GetUserFavoriteMapIds(user, cancellationToken);
        return await GetSpacesDashboard(user, favoriteMapIds, cancellationToken);
    }

    /// <summary>
    /// A map enters the result when the user is an admin or has one of four grounds to edit its
    /// approval. It is then placed in one of three lists by its current state.
    /// </summary>
    private async Task<ApprovalOverviewDashboardsDto> GetApprovalOverview(
        UserDto user,
        IReadOnlyCollection<Guid> favoriteMapIds,
        IReadOnlyCollection<SpaceDashboardDto> availableSpaces,
        CancellationToken cancellationToken)
    {
        if (!await settingsService.IsApprovalEnabled(cancellationToken))
        {
            return ApprovalOverviewDashboardsDto.Empty;
        }

        // Keeps non-deleted maps that have an approval process, level-1 spaces included. Path
        // comes from the analytic hierarchy first, then the product hierarchy, and stays null at
        // level 1.
        var maps = await dbContext.Maps
            .Where(p => p.ApprovalProcess != null && p.Level >= 1 && p.DeletedOn == null)
            .Select(p => new
            {
                p.Id,
                CurrentState = p.ApprovalProcess!.CurrentState,
                p.Title,
                p.CreatedOn,
                p.Level,
                MapAuthorId = p.CreatedBy,
                ApprovalAuthorId = p.ApprovalProcess!.CreatedBy,

                Path = p.Level > 1
                    ? (p.AnalyticHierarchy != null
                        ? p.AnalyticHierarchy.Path
                        : p.ProductHierarchy != null
                            ? p.ProductHierarchy.Path
                            : (LTree?)null)
                    : null
            })
            .ToArrayAsync(cancellationToken);

        if (maps.IsEmpty())
        {
            return ApprovalOverviewDashboardsDto.Empty;
        }

        // The result maps a map id string to role flags; maps absent from it are skipped in the
        // loop below.
        var availableAccessToApvOverview = await accessEvaluationService.GetOperationsOnResources(
            user,
            AccessRuleResourceType.Map,
            maps.Select(x => x.Id.ToString()),
            cToken: cancellationToken);

        // An empty access result ends here, because the admin check below only applies to maps
        // that have an access entry.
        if (availableAccessToApvOverview.IsEmpty())
        {
            return ApprovalOverviewDashboardsDto.Empty;
        }

        // The approver lookup only queries the database when at least one loaded map is in the
        // Approval state; otherwise it gets an empty set.
        var mapIdsWhereUserIsApprover = await GetMapIdsWhereUserIsApprover(user, maps.Any(p => p.CurrentState == ApprovalState.Approval), cancellationToken);

        // Share roles are keyed by map id string, like the access result, so one id serves both
        // lookups.
        var availableShareApvOverview = await shareAccessEvaluationService.GetShareAccessRoles(user.Id.ToString(), AccessRuleResourceType.Map, maps.Select(x => x.Id.ToString()).ToArray(), cancellationToken: cancellationToken);

        // When this setting is true, a Writer access role alone no longer grants approval editing.
        // Authors, share writers, current approvers and admins still get in.
        var isManagePolicyModuleDisabled = await settingsService.GetSecurityRuleDisabledSettings(cancellationToken);
        var isAdmin = user.IsInRole("Admin");

        var approvals = new List<ApprovalDashboardDto>(availableAccessToApvOverview.Count);

        foreach (var map in maps)
        {
            var id = map.Id.ToString();

            if (!availableAccessToApvOverview.TryGetValue(id, out var accessRole))
            {
                continue;
            }

            // Any single ground is enough. For example, a user whose access role is only Reader,
            // but who holds Writer through a share, is kept.
            var isAuthor               = map.MapAuthorId == user.Id || map.ApprovalAuthorId == user.Id;
            bool isSharingAvailable    = availableShareApvOverview.TryGetValue(id, out var shareAccess) && (shareAccess & AccessRole.Writer) == AccessRole.Writer;
            bool isApprovalPolicyOn    = !isManagePolicyModuleDisabled && (accessRole & AccessRole.Writer) == AccessRole.Writer;
            // Being an approver counts only while the map is in the Approval state and the user
            // sits on its current stage.
            bool isApprover            = map.CurrentState == ApprovalState.Approval && mapIdsWhereUserIsApprover.Contains(map.Id);
            bool hasCanEditApv         = isAuthor || isSharingAvailable || isApprovalPolicyOn || isApprover;
            
            if (isAdmin || hasCanEditApv)
            {
                string? parentSpaceName = null;
                // For example, a path of space, folder and map labels splits into three ids. The
                // first is the space id, looked up among the visible spaces. The name stays null
                // when that space is not among them.
                if (map.Level > 1 && map.Path != null)
                {
                    var pathIds = map.Path.Value.SplitIntoGuid();
                    if (pathIds.Count > 1)
                    {
                        var spaceId = pathIds.First();
                        parentSpaceName = availableSpaces.FirstOrDefault(p => p.Id == spaceId)?.Name;
                    }
                }

                // The last flag reports Writer from the access role alone, whatever ground let the
                // map into the list.
                approvals.Add(new ApprovalDashboardDto(
                    map.Id, map.Title, parentSpaceName,
                    1,
                    map.CurrentState,
                    favoriteMapIds.Contains(map.Id),
                    (accessRole & AccessRole.Writer) == AccessRole.Writer));
            }
        }

        // OrderByDescending is a stable sort, so non-favorites keep their relative order from the
        // query.
        var orderedApprovals = approvals
            .OrderByDescending(p => p.IsFavorite);

        // The same ordered sequence is enumerated once per list. Maps in any other state appear in
        // none of them.
        IReadOnlyCollection<ApprovalDashboardDto> needsApproval   = [.. orderedApprovals.Where(p => p.Status == ApprovalState.Approval)];
        IReadOnlyCollection<ApprovalDashboardDto> needsRevision   = [.. orderedApprovals.Where(p => p.Status == ApprovalState.NeedsRevision)];
        IReadOnlyCollection<ApprovalDashboardDto> readyForPublish = [.. orderedApprovals.Where(p => p.Status == ApprovalState.ReadyForPublication)];

        return new ApprovalOverviewDashboardsDto(needsApproval, readyForPublish, needsRevision);
    }

    private async Task<List<SpaceDashboardDto>> GetSpacesDashboard(UserDto user, IReadOnlyCollection<Guid> userFavoriteMapIds, CancellationToken cancellationToken)
    {
        // Level-1 maps are the spaces. Status is null without an approval process and becomes the
        // enum's default value in the result.
        var spaces = await dbContext.Maps
            .Where(m => m.Level == 1 && m.DeletedOn == null)
            .OrderBy(m => m.CreatedOn)
            .Select(m => new
            {
                m.Id,
                m.Title,
                m.CreatedOn,
                Status = m.ApprovalProcess == null
                    ? (ApprovalState?)null
                    : m.ApprovalProcess.CurrentState
            })
            .ToArrayAsync(cancellationToken);

        if (spaces.IsEmpty())
        {
            logger.LogInformation("No spaces found for user {UserId}", user.Id);
            return [];
        }

        // Each hierarchy row deeper than space level yields its map id, its depth and its first
        // path label, which identifies the owning space.
        var hierarchySpaceIds = await dbContext.AnalyticHierarchies
            .Where(p => p.Path.NLevel > 1 && p.Map.DeletedOn == null)
            .Select(p => new
            {
                p.MapId,
                p.Path.NLevel,
                SpacePath = p.Path.Subpath(0, 1).ToString()
            })
            .ToArrayAsync(cancellationToken);

        var productSpaceIds = await dbContext.ProductHierarchies
            .Where(p => p.Path.NLevel > 1 && p.Map.DeletedOn == null)
            .Select(p => new
            {
                p.MapId,
                p.Path.NLevel,
                SpacePath = p.Path.Subpath(0, 1).ToString()
            })
            .ToArrayAsync(cancellationToken);

        // Union drops duplicate rows. Each space label keeps its sub-map ids ordered by depth, and
        // Distinct keeps the first occurrence. For example, rows (A, depth 3) and (B, depth 2)
        // under one space give [B, A].
        var hierarchySpaceId = hierarchySpaceIds.Union(productSpaceIds)
            .GroupBy(p => p.SpacePath)
            .ToDictionary(k => k.Key, p => p
                .OrderBy(a => a.NLevel)
                .Select(b => b.MapId)
                .Distinct()
                .ToArray());

        // Access for spaces and all sub-maps is fetched in one call.
        var domainAccess = await accessEvaluationService.GetOperationsOnResources(user,
            AccessRuleResourceType.Map,
            spaces.Select(s => s.Id.ToString())
                .Concat(hierarchySpaceId.Values.SelectMany(p => p.Select(x => x.ToString()))),
            cToken: cancellationToken);

        var result = new List<SpaceDashboardDto>();
        foreach (var space in spaces)
        {
            var targetId = space.Id;
            var id = space.Id.ToString();

            // This lookup only matches when ToLTreeLabel renders the space id exactly as the
            // hierarchy path's first label.
            var hasSpaceChildMap = hierarchySpaceId
                .TryGetValue(space.Id.ToLTreeLabel(), out var hierarchyChildSpaceIds);

            var childMap = Array.Empty<Guid>();
            if (hasSpaceChildMap && hierarchyChildSpaceIds != null)
            {
                // A child is kept when the access result has any entry for it.
                childMap = hierarchyChildSpaceIds
                    .Where(s => domainAccess.ContainsKey(s.ToString()))
                    .ToArray();
            }

            var hasMapAccess = domainAccess.TryGetValue(id, out var domainAccessRole);
            
            // Because children are ordered by depth, the fallback target is the shallowest
            // accessible sub-map.
            if (!hasMapAccess)
            {
                if (childMap.IsEmpty())
                {
                    continue;
                }

                // Space bloquée mais a des sous maps auquelles on peux acceder
                targetId = childMap.First();
            }

            // The Reader, Writer and favorite flags are false without a direct entry for the
            // space, even when sub-maps are reachable. The child count includes accessible
            // sub-maps only.
            result.Add(new SpaceDashboardDto(
                space.Id,
                space.Title ?? string.Empty,
                1, // Space level
                childMap.Length,
                space.Status.GetValueOrDefault(),
                hasMapAccess &&  ((domainAccessRole & AccessRole.Reader) == AccessRole.Reader),
                hasMapAccess && ((domainAccessRole & AccessRole.Writer) == AccessRole.Writer),
                hasMapAccess && ((domainAccessRole & AccessRole.Reader) == AccessRole.Reader) && userFavoriteMapIds.Contains(space.Id),
                space.CreatedOn,
                targetId));
        }

        // Favorites come first, then newest first; this replaces the oldest-first order of the
        // query.
        var spaceEnumerable = result
            .OrderByDescending(p => p.IsFavorite)
            .ThenByDescending(p => p.CreatedAt)
            .ToArray();

        return spaceEnumerable.ToList();
    }
    
    /// <summary>
    /// Returns ids of maps in Approval whose current stage lists the user as an approver.
    /// </summary>
    private async Task<HashSet<Guid>> GetMapIdsWhereUserIsApprover(UserDto user, bool hasMapsOnApproval, CancellationToken cancellationToken)
    {
        if (!hasMapsOnApproval)
        {
            return [];
        }

        // Approvers are users (no groups); the current stage is found in memory, as it rests on
        // the votes cast so far.
        var processes = await dbContext.ApprovalProcesses.AsNoTracking()
            .Include(p => p.StageRuns).ThenInclude(s => s.Approvers)
            .Where(p => p.Map.DeletedOn == null
                && p.CurrentState == ApprovalState.Approval
                && p.StageRuns.Any(s => s.Approvers.Any(a => a.ApproverId == user.Id)))
            .ToListAsync(cancellationToken);

        // The database filter keeps processes naming the user in any stage; this step keeps only
        // those where the stage current at this moment names them. For example, a user listed only
        // in stage 2 while stage 1 is current is left out.
        var now = DateTime.UtcNow;
        var approvers = processes
            .Where(p => p.GetCurrentStageRun(now)?.Approvers.Any(a => a.ApproverId == user.Id) == true)
            .Select(p => p.MapId);
        
        return approvers.ToHashSet();
    }
    
    /// <summary>
    /// The user id is compared as a string, and favorites pointing at deleted maps are excluded.
    /// </summary>
    private async Task<Guid[]> GetUserFavoriteMapIds(UserDto user, CancellationToken cancellationToken)
    {
        return await dbContext.UserFavoriteMaps
            .Where(p => p.UserId == user.Id.ToString() && p.Map.DeletedOn == null)
            .Select(p => p.MapId)
            .ToArrayAsync(cancellationToken);
    }
}
