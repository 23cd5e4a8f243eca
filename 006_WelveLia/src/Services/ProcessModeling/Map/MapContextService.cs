/*
 * Builds a MapContextDto describing one user's view of one branch of a map. It combines the user's
 * access role on the map, whether the branch is a draft and the latest draft, the global approval
 * setting, the map's approval process state and the user's right to approve, and a link setting.
 * Raw approval data and branch facts go through BranchApprovalStateResolver to get a branch-level
 * approval state. The lookups are awaited one after another on the injected scoped services.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Application.Interfaces.ProcessModeling.Approval;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.ProcessModeling.Map;

public class MapContextService : IMapContextService
{
    private readonly PSDatabaseContext _dbContext;
    private readonly IAccessEvaluationService _accessEvaluationService;
    private readonly IApprovalProcessQueryFacade _approvalProcessQueryFacade;
    private readonly ISettingsService _settingsService;
    private readonly IBranchMetadataStore _branchMetadataStore;
    private readonly ISystemStaticRulesService _staticRulesService;

    public MapContextService(
        PSDatabaseContext dbContext,
        IAccessEvaluationService accessEvaluationService,
        IApprovalProcessQueryFacade approvalProcessQueryFacade,
        ISettingsService settingsService,
        IBranchMetadataStore branchMetadataStore,
        ISystemStaticRulesService staticRulesService)
    {
        _dbContext = dbContext;
        _accessEvaluationService = accessEvaluationService;
        _approvalProcessQueryFacade = approvalProcessQueryFacade;
        _settingsService = settingsService;
        _branchMetadataStore = branchMetadataStore;
        _staticRulesService = staticRulesService;
    }

    public async Task<MapContextDto> GetContextAsync(Guid mapId, Guid branchId, UserDto user, CancellationToken cancellationToken = default)
    {
        // Null here means the access evaluation returned no entry for this map.
        var userRole = await GetUserAccessRoleAsync(mapId, user, cancellationToken);

        // Matching on both branchId and mapId makes a branch of another map come back as null;
        // PublishedVersion is included because the draft and approval checks read it.
        var branch = await _dbContext.Branches
            .AsNoTracking()
            .Include(b => b.PublishedVersion)
            .FirstOrDefaultAsync(b => b.Id == branchId && b.MapId == mapId, cancellationToken);

        // A missing branch also counts as draft, since branch?.PublishedVersion is then null; an
        // unknown branchId therefore still triggers the latest-draft lookup.
        var isDraftBranch = branch?.PublishedVersion == null;

        // For draft branches, check whether this is the most recent one.
        var isLatestDraftBranch = false;
        // Published branches skip the store call and keep isLatestDraftBranch false.
        if (isDraftBranch)
        {
            isLatestDraftBranch = await _branchMetadataStore.IsLatestDraftBranchAsync(mapId, branchId, cancellationToken);
        }

        var isApprovalEnabled = await _settingsService.IsApprovalEnabled(cancellationToken);

        var approvalProcess = await _approvalProcessQueryFacade
            .GetApprovalProcessWithAccessAsync(mapId, user.Id, new Dictionary<string, Application.DTOs.Core.Identity.UserLiteDto>(), cancellationToken);

        // With no approval process, rawApprovalState is null and isApprover falls back to false;
        // the resolver then gets null state and branch id, and wasPublished comes from PublishedAt
        // being set.
        var rawApprovalState = approvalProcess?.ApprovalProcess?.CurrentState;
        var isApprover = approvalProcess?.IsAllowToApprove ?? false;

        // Compute branch-specific approval state using the shared resolver.
        var branchApprovalState = BranchApprovalStateResolver.Resolve(
            isDraftBranch: isDraftBranch,
            isPublishedVersionApproved: branch?.PublishedVersion?.IsApproved ?? false,
            wasPublished: branch?.PublishedVersion?.PublishedAt != null,
            currentApprovalState: rawApprovalState,
            approvalBranchId: approvalProcess?.ApprovalProcess?.ApprovalBranchId,
            branchId: branchId,
            isApprovalEnabled: isApprovalEnabled);

        var isLinkEnabled = _staticRulesService.IsLinkEnabled();

        // ApprovalState carries the map-level state as read, while BranchApprovalState is the
        // value resolved for this branch.
        return new MapContextDto
        {
            UserRole = userRole,
            IsApprover = isApprover,
            IsDraftBranch = isDraftBranch,
            IsLatestDraftBranch = isLatestDraftBranch,
            IsApprovalEnabled = isApprovalEnabled,
            ApprovalState = rawApprovalState,
            BranchApprovalState = branchApprovalState,
            IsReferenceProcessesEnabled = isLinkEnabled
        };
    }


    /// <summary>
    /// Asks for operations on a single Map resource identified by the map id string and picks that
    /// entry out of the returned dictionary, giving null when it is absent.
    /// </summary>
    private async Task<AccessRole?> GetUserAccessRoleAsync(Guid mapId, UserDto user, CancellationToken cancellationToken)
    {
        var operationsOnResources = await _accessEvaluationService.GetOperationsOnResources(
            user,
            AccessRuleResourceType.Map,
            [mapId.ToString()],
            false,
            cancellationToken);

        // The lookup key is built with the same mapId.ToString() call as the request, so both use
        // the same Guid text format.
        if (operationsOnResources.TryGetValue(mapId.ToString(), out var role))
        {
            return role;
        }

        return null;
    }
}
