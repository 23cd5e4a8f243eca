using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.Common.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.ViewModels;

namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// Cross-aggregate queries about map linking (parents and reference nodes).
/// Kept outside <see cref="IMapApplicationService"/> so the Application service does not
/// hold direct references to the unrelated SpaceService aggregate.
/// </summary>
public interface IMapUsageService : IScopedService
{
    /// <summary>
    /// All usages of a map across the whole workspace — sub-process parents,
    /// the original-parent pointer, and Spaces whose Trigger nodes own a
    /// Notation that references it. Read-only; no access checks (the caller
    /// is already on the map edit page).
    ///
    /// The two boolean flags let a caller narrow the result without filtering
    /// on the client:
    /// <list type="bullet">
    ///   <item><description>
    ///     <c>includeOriginalParent=false</c> hides the <c>~/parent_map</c>
    ///     pseudo-group from processes.
    ///   </description></item>
    ///   <item><description>
    ///     <c>includeSpace=false</c> short-circuits the Space query entirely —
    ///     no Space rows, no Space Notation deserialisation.
    ///   </description></item>
    /// </list>
    /// </summary>
    Task<IReadOnlyCollection<LinksByProcessDto>> GetUsageAsync(
        Guid mapId,
        bool includeOriginalParent,
        bool includeSpace,
        CancellationToken ct = default);

    /// <summary>
    /// Node ids in <paramref name="hostMapId"/> that hold a sub-process link to
    /// <paramref name="referencedMapId"/>. Used by the per-node Relink flow to
    /// confirm there is still a legacy reference on the node being relinked.
    /// </summary>
    Task<IReadOnlyCollection<Guid>> GetReferenceNodeIdsAsync(
        Guid hostMapId,
        Guid referencedMapId,
        CancellationToken ct = default);

    /// <summary>
    /// Children state for a set of maps — direct children regardless of when
    /// they were created, split into maps with at least one descendant in any
    /// of the tracked trees (<c>OnlyMainMapIds</c>) and maps with no
    /// descendants at all (<c>OnlyProductMapIds</c>). Drives the Unlink
    /// confirmation popup: linking maps with children cost [0]/[1] per
    /// referenced map respectively.
    ///
    /// A dual-tenant process with both Mainline and Product drafts counts as
    /// having children (its mainline child appears in <c>OnlyMainMapIds</c>),
    /// because removing it from the ecosystem breaks the main timeline
    /// regardless of how the product path looks. Conversely, a map with no
    /// children in any tree cannot break anything if unlinked and lands in
    /// <c>OnlyProductMapIds</c> (the cheap [1] bucket).
    /// </summary>
    Task<MapChildrenState> GetChildrenStateAsync(
        IReadOnlyCollection<Guid> mapIds,
        CancellationToken ct = default);

    /// <summary>
    /// Rewrites nested-map links that point at <paramref name="referencedMapIds"/>
    /// to point at <paramref name="newReferencedMapId"/> instead — or clears
    /// the link entirely when <paramref name="newReferencedMapId"/> is null.
    /// Used by the Delete, Unlink, and per-node Relink flows so the
    /// Ecosystem stays consistent and the Referenced Map capitals stay in
    /// sync with their actual link state.
    ///
    /// Rewrite scope is always per-process, per-utility-table: a node that
    /// is referenced from several branches of the host appears only once
    /// in the source Utility Table, so a per-node color change is impossible
    /// and not attempted. The single-map Relink flow (per-node) is
    /// implemented separately on top of this primitive via
    /// <c>IMapApplicationService.LinkNestedMapWithRelevelAsync</c>.
    ///
    /// Returns the number of host node-titles rewritten so the caller can
    /// surface a useful toast/log on success.
    /// </summary>
    Task<int> RelinkAsync(
        UserDto user,
        IReadOnlyCollection<Guid> referencedMapIds,
        Guid? newReferencedMapId,
        CancellationToken ct = default);
}
