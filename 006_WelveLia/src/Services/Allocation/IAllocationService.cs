/*
 * Scoped contract for allocation data across process maps and org-structure keys. It covers
 * reading vacant fields, cascade entries, summaries at root, nested and parent-key level,
 * hierarchy allocations, issues and title search, and applying allocation actions. Most queries
 * take a processMapIds array and a UserDto, so their results depend on both the chosen maps and
 * the user.
 */
using WelveLia.Common.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Models;
using WelveLia.ViewModels.Allocation;

namespace WelveLia.Services.Allocation;

public interface IAllocationService : IScopedService
{
    Task<IdTitleDto<Guid>[]> GetVacantFields(CancellationToken cancellationToken = default);

    Task<IReadOnlyCollection<CascadeAllocationEntryDto>> GetCascadeEntriesByMapId(Guid mapId, UserDto user, CancellationToken cancellationToken = default);

    Task<IReadOnlyCollection<AllocationSummaryDto>> GetRootSummary(Guid[] processMapIds, UserDto user, CancellationToken cancellationToken = default);

    /// <summary>
    /// Summaries come back grouped under string keys, with an array of summaries for each key.
    /// </summary>
    Task<Dictionary<string, AllocationSummaryDto[]>> GetNestedOrgStructureSummary(string[] orgStructureIds, Guid[] processMapIds, UserDto user, CancellationToken cancellationToken = default);

    Task<IReadOnlyCollection<AllocationSummaryByParentDto>> GetSummaryByOrgStructureKeys(OrgStructureRequestKeyDto[] orgStructureParentKeys, Guid[] processMapIds, UserDto user, CancellationToken cancellationToken = default);

    Task<IReadOnlyCollection<AllocatedMapHierarchyInfoDto>> GetHierarchyAllocationsByOrgStructKey(OrgStructureHierarchyKeyDto orgStructKey, Guid[] processMapIds, UserDto user, CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies a whole batch of actions for one user in a single call.
    /// </summary>
    Task ApplyAllocationActions(IReadOnlyCollection<AllocationActionDto> actions, UserDto user, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes no user, so the forbidden map IDs depend only on the target key and the pending bind
    /// and unbind actions.
    /// </summary>
    Task<IReadOnlyCollection<Guid>> GetForbiddenMapIds(OrgStructureHierarchyKeyDto targetKey, IReadOnlyCollection<AllocationBindMapDto> bindActions, IReadOnlyCollection<AllocationUnbindMapDto> unbindActions,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyCollection<AllocationIssueDto>> GetIssues(Guid[] processMapIds, UserDto user, CancellationToken cancellationToken = default);

    Task<AllocationSearchResultDto> SearchByMapTitle(string title, UserDto user, CancellationToken cancellationToken = default);
}
