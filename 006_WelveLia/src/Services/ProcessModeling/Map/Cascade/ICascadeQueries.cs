using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using WelveLia.Projections.Models;
using WelveLia.Projections.Models.Properties;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.ProcessModeling.Map.Cascade;

/// <summary>
/// SQL-side queries used by <see cref="CascadePropertyResolver"/>.
/// </summary>
public interface ICascadeQueries
{
    /// <summary>
    /// Returns the ancestor path(s) of the single map. Caller passes the
    /// active tree scope so a dual-tenant map (e.g. a process
    /// simultaneously placed in both the main and the product tree)
    /// returns the right row. Returns zero or one entries.
    /// </summary>
    Task<HierarchyInfo?> FindHierarchyByMapIdAsync(Guid mapId, TreeType treeType, CancellationToken ct);

    /// <summary>
    /// Batch variant of <see cref="FindHierarchyByMapIdAsync"/>: returns
    /// the ancestor path for every requested map at once, scoped to one
    /// tree. Used by the canvas path to switch from N sequential SQL
    /// round-trips to 1. Maps that are not members of the requested
    /// tree are absent from the result.
    /// </summary>
    Task<IReadOnlyList<HierarchyInfo>> LoadHierarchiesByMapIdsAsync(
        IReadOnlyCollection<Guid> mapIds,
        TreeType treeType,
        CancellationToken ct);

    /// <summary>
    /// Loads every sibling row under the union of the given ancestor
    /// paths: one query returning the parent maps AND all of their
    /// direct child maps so callers can build the sibling lookup for
    /// numbering. Scoped to a single tree.
    /// </summary>
    Task<IReadOnlyList<HierarchyInfo>> LoadSiblingsForNumberingAsync(
        IReadOnlyCollection<LTree> paths,
        TreeType treeType,
        CancellationToken ct);

    /// <summary>
    /// Returns descendants of one or more root paths inside a single
    /// tree. Strict descendants only — the roots themselves are not
    /// included. Used by the subtree reset walk.
    /// </summary>
    Task<IReadOnlyList<SubtreeMapInfo>> LoadSubtreesByRootPathsAsync(
        IReadOnlyCollection<LTree> rootPaths,
        TreeType treeType,
        CancellationToken ct);

    /// <summary>
    /// The value type is a non-nullable Guid, so an input id with no pointer can only be absent
    /// from the result. Look it up with TryGetValue; the indexer throws KeyNotFoundException.
    /// </summary>
    Task<Dictionary<Guid, Guid>> LoadActivePointersAsync(
        IReadOnlyCollection<Guid> mapIds,
        CancellationToken ct);

    /// <summary>
    /// Same absent-key rule as LoadActivePointersAsync. There is no tree type parameter, unlike the
    /// hierarchy loaders, so the caller cannot scope this query to one tree.
    /// </summary>
    Task<Dictionary<Guid, Guid>> LoadLatestDraftBranchesAsync(
        IReadOnlyCollection<Guid> mapIds,
        CancellationToken ct);

    /// <summary>
    /// Returns a flat list rather than a dictionary keyed by map, so one map may contribute several
    /// rows. Group the rows before indexing them.
    /// </summary>
    Task<IReadOnlyList<PublishedVersionEntity>> LoadPublishedVersionsAsync(
        IReadOnlyCollection<Guid> mapIds,
        CancellationToken ct);

    /// <summary>
    /// Takes no map or tree filter, so the result is the same for every caller and one load can
    /// serve a whole resolve.
    /// </summary>
    Task<IReadOnlyList<CascadePropertyTemplateInfo>> LoadCascadeTemplatesAsync(CancellationToken ct);

    /// <summary>
    /// Bulk variant of the property-snapshot fetch: every requested
    /// <c>(MapId, Version)</c> pair returns its frozen property rows
    /// in one round-trip. Powers the canvas render path so the
    /// "current" tree (per-map active pointer) is materialized once
    /// instead of paying the per-map CTE walk.
    /// </summary>
    Task<IReadOnlyList<PropertyTemplateSnapshot>> LoadPropertyTemplateSnapshotsAsync(
        IReadOnlyCollection<Guid> mapIds,
        IReadOnlyCollection<int> versions,
        CancellationToken ct);

    /// <summary>
    /// Frozen <c>MapNodeSnapshot</c> rows keyed by node template id —
    /// resolves <c>PropTemplate.NodeType</c> for any cascade-eligible
    /// property across every map any caller may pass in, so the resolver
    /// can partition template hits into process vs aggregate path without
    /// any per-(map, type) round-trip.
    /// </summary>
    Task<Dictionary<int, string>> LoadNodeTemplateToTypeMapAsync(
        IReadOnlyCollection<int> nodeTemplateIds,
        CancellationToken ct);

    /// <summary>
    /// Takes no tree type and no version, only map ids.
    /// </summary>
    Task<IReadOnlyList<MapProjectionSlice>> LoadProjectionsAsync(
        IReadOnlyCollection<Guid> mapIds,
        CancellationToken ct);

    /// <summary>
    /// Map, branch and node ids arrive as three separate collections rather than as pairs, so the
    /// parameters do not tie a branch to a particular map.
    /// </summary>
    Task<IReadOnlyList<AnalyticEffectivePropertyValue>> LoadDraftCascadeValuesAsync(
        IReadOnlyCollection<Guid> mapIds,
        IReadOnlyCollection<Guid> branchIds,
        IReadOnlyCollection<Guid> nodeIds,
        CancellationToken ct);

    /// <summary>
    /// Unlike the draft loader, this takes no branch ids, only maps and nodes.
    /// </summary>
    Task<IReadOnlyList<ProductPropertyValue>> LoadProductCascadeValuesAsync(
        IReadOnlyCollection<Guid> mapIds,
        IReadOnlyCollection<Guid> nodeIds,
        CancellationToken ct);
}
