/*
 * Read-only Entity Framework Core queries that load map hierarchy rows, sibling and subtree sets
 * found by ltree path, active and latest-draft branch ids, published versions, cascade-flagged
 * property templates, snapshots, node type names, projections and node property values. The four
 * hierarchy loaders get their rows through HierarchiesQuery, which picks the analytic or product
 * table from the TreeType. The only shared state is the injected database context, and no method
 * depends on another having run first. Every method that takes id or path collections returns an
 * empty result without querying when a required collection is empty.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Models;
using WelveLia.Projections.Models.Properties;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.ProcessModeling.Map.Cascade;

/// <summary>
/// Keeps nothing but the context, so each call builds and runs its own query.
/// </summary>
internal sealed class CascadeQueries(PSDatabaseContext db) : ICascadeQueries
{
	private readonly PSDatabaseContext _db = db;

	/// <summary>
	/// Yields null when no hierarchy row of the chosen tree type has this map id.
	/// </summary>
	public async Task<HierarchyInfo?> FindHierarchyByMapIdAsync(Guid mapId, TreeType treeType, CancellationToken ct)
	{
		return await HierarchiesQuery(treeType)
			.Where(h => h.MapId == mapId)
			.Select(h => new HierarchyInfo
			{
				MapId = h.MapId,
				Path = h.Path,
				Level = h.Level,
				Identifier = h.Identifier,
				CreatedOn = h.CreatedOn
			})
			.FirstOrDefaultAsync(ct);
	}

	public async Task<IReadOnlyList<HierarchyInfo>> LoadHierarchiesByMapIdsAsync(
		IReadOnlyCollection<Guid> mapIds,
		TreeType treeType,
		CancellationToken ct)
	{
		// An empty id set would match nothing, so the database round trip is skipped.
		if (mapIds.Count == 0)
		{
			return [];
		}

		return await HierarchiesQuery(treeType)
			.Where(h => mapIds.Contains(h.MapId))
			.Select(h => new HierarchyInfo
			{
				MapId = h.MapId,
				Path = h.Path,
				Level = h.Level,
				Identifier = h.Identifier,
				CreatedOn = h.CreatedOn
			})
			.ToListAsync(ct);
	}

	public async Task<IReadOnlyList<HierarchyInfo>> LoadSiblingsForNumberingAsync(
		IReadOnlyCollection<LTree> paths,
		TreeType treeType,
		CancellationToken ct)
	{
		if (paths.Count == 0)
		{
			return [];
		}

		// Each path becomes its parent path plus its own depth: for "a.b.c" the segments are
		// [a,b,c], giving parent "a.b" and depth 3. A root such as "a" has one segment and is
		// dropped, so no siblings are loaded for roots. Inputs that share a parent and depth
		// collapse into one query.
		var distinctParents = paths
			.Select(p => p.ToString().Split('.', StringSplitOptions.RemoveEmptyEntries))
			.Where(segments => segments.Length >= 2)
			.Select(segments => (ParentPath: string.Join('.', segments[..^1]), ChildDepth: segments.Length))
			.DistinctBy(x => (x.ParentPath, x.ChildDepth))
			.ToList();

		// Reached when every input path was a root.
		if (distinctParents.Count == 0)
		{
			return [];
		}

		var query = HierarchiesQuery(treeType);
		var result = new List<HierarchyInfo>();

		// Runs one query per distinct parent, so the number of round trips grows with the number
		// of distinct parents.
		foreach (var (parentPath, depth) in distinctParents)
		{
			var parent = new LTree(parentPath);
			// The ltree descendant test also matches the parent itself, so the level filter keeps
			// the parent and the direct children at the input's depth. That set includes the input
			// map along with its siblings.
			var children = await query
				.Where(h => h.Path.IsDescendantOf(parent) && (h.Path.NLevel == depth || h.Path.NLevel == depth - 1))
				.Select(h => new HierarchyInfo
				{
					MapId = h.MapId,
					Path = h.Path,
					Level = h.Level,
					Identifier = h.Identifier,
					CreatedOn = h.CreatedOn
				})
				.ToListAsync(ct);
			result.AddRange(children);
		}

		// Parents can overlap, for example parent "a" returns "a.b" as a child while parent "a.b"
		// returns it as the parent, so rows are reduced to the first one for each map.
		return result.DistinctBy(h => h.MapId).ToList();
	}

	public async Task<IReadOnlyList<SubtreeMapInfo>> LoadSubtreesByRootPathsAsync(
		IReadOnlyCollection<LTree> rootPaths,
		TreeType treeType,
		CancellationToken ct)
	{
		if (rootPaths.Count == 0)
		{
			return [];
		}

		var rootPathsList = rootPaths.ToList();
		// The descendant test also matches the root itself, so each root row is returned along
		// with everything below it.
		var rows = await HierarchiesQuery(treeType)
			.Where(h => rootPathsList.Any(rp => h.Path.IsDescendantOf(rp)))
			.Select(h => new SubtreeMapInfo
			{
				MapId = h.MapId,
				Path = h.Path,
				Title = h.Title,
				Identifier = h.Identifier,
				Level = h.Level
			})
			.ToListAsync(ct);

		// Overlapping roots such as "a" and "a.b" return the same maps twice, and only the first
		// row for each map is kept.
		return rows.DistinctBy(r => r.MapId).ToList();
	}

	/// <summary>
	/// Returns the tree-type-specific hierarchy rows (<see cref="AnalyticHierarchy"/> for
	/// <see cref="TreeType.Analytic"/>, <see cref="ProductHierarchy"/> for
	/// <see cref="TreeType.Product"/>). Shared by <see cref="FindHierarchyByMapIdAsync"/>,
	/// <see cref="LoadHierarchiesByMapIdsAsync"/>, <see cref="LoadSiblingsForNumberingAsync"/>,
	/// and <see cref="LoadSubtreesByRootPathsAsync"/> so the per-tree-type entity switch
	/// lives in exactly one place.
	/// </summary>
	private IQueryable<BaseHierarchy> HierarchiesQuery(TreeType treeType) => treeType switch
	{
		TreeType.Analytic => _db.AnalyticHierarchies.AsNoTracking(),
		TreeType.Product => _db.ProductHierarchies.AsNoTracking(),
		_ => throw new ArgumentOutOfRangeException(nameof(treeType), treeType, "Unsupported TreeType")
	};

	/// <summary>
	/// Maps without a pointer are missing from the dictionary. Two pointer rows for the same map
	/// would make ToDictionaryAsync throw on the duplicate key.
	/// </summary>
	public async Task<Dictionary<Guid, Guid>> LoadActivePointersAsync(
		IReadOnlyCollection<Guid> mapIds,
		CancellationToken ct)
	{
		if (mapIds.Count == 0)
		{
			return [];
		}

		return await _db.ActivePointers.AsNoTracking()
			.Where(ap => mapIds.Contains(ap.MapId))
			.ToDictionaryAsync(ap => ap.MapId, ap => ap.BranchId, ct);
	}

	public async Task<Dictionary<Guid, Guid>> LoadLatestDraftBranchesAsync(
		IReadOnlyCollection<Guid> mapIds,
		CancellationToken ct)
	{
		if (mapIds.Count == 0)
		{
			return [];
		}

		// Drafts are unpublished (PublishedVersion is null) and not soft-deleted.
		// Take the latest by CreatedAt with Id tiebreaker.
		var draftRows = await _db.Branches
			.AsNoTracking()
			.Where(b => mapIds.Contains(b.MapId) && b.DeletedOn == null && b.PublishedVersion == null)
			.Select(b => new { b.MapId, b.Id, b.CreatedAt })
			.ToListAsync(ct);

		// The choice is made in memory after all draft rows are loaded. If two drafts share a
		// CreatedAt, the one with the greater Id wins. Maps without a draft are missing from the
		// result.
		return draftRows
			.GroupBy(b => b.MapId)
			.ToDictionary(
				g => g.Key,
				g => g.OrderByDescending(b => b.CreatedAt).ThenByDescending(b => b.Id).First().Id);
	}

	/// <summary>
	/// Returns every published version row of the given maps, which can be several per map.
	/// </summary>
	public async Task<IReadOnlyList<PublishedVersionEntity>> LoadPublishedVersionsAsync(
		IReadOnlyCollection<Guid> mapIds,
		CancellationToken ct)
	{
		if (mapIds.Count == 0)
		{
			return [];
		}

		return await _db.PublishedVersions.AsNoTracking()
			.Where(pv => mapIds.Contains(pv.MapId))
			.ToListAsync(ct);
	}

	/// <summary>
	/// Has no inputs and no empty guard. It keeps visible templates whose data set template is
	/// cascade-flagged and whose data set property type equals the template's own type, and gathers
	/// each template's node template ids into an array.
	/// </summary>
	public async Task<IReadOnlyList<CascadePropertyTemplateInfo>> LoadCascadeTemplatesAsync(CancellationToken ct)
	{
		return await _db.PropertyTemplates
			.Where(pt => pt.Visible
				&& pt.DataSetPropertyTemplate != null
				&& pt.DataSetPropertyTemplate.IsCascade
				&& pt.DataSetPropertyTemplate.DataSet.PropertyType == pt.Type)
			.Select(pt => new CascadePropertyTemplateInfo
			{
				PropertyTemplateId = pt.Id,
				PropertyTemplateTitle = pt.DisplayName,
				DataSetId = pt.DataSetPropertyTemplate!.DataSetId,
				PropertyTemplateGroupId = pt.PropertyTemplateGroupId,
				NodeTemplateIds = pt.NodeTemplates.Select(nt => nt.Id).ToArray()
			})
			.ToListAsync(ct);
	}

	public async Task<IReadOnlyList<PropertyTemplateSnapshot>> LoadPropertyTemplateSnapshotsAsync(
		IReadOnlyCollection<Guid> mapIds,
		IReadOnlyCollection<int> versions,
		CancellationToken ct)
	{
		// The two filters match independently, so a snapshot of any requested map at any requested
		// version is returned, not only the requested pairs.
		if (mapIds.Count == 0 || versions.Count == 0)
		{
			return [];
		}

		return await _db.PropertyTemplateSnapshots.AsNoTracking()
			.Where(s => mapIds.Contains(s.MapId) && versions.Contains(s.PublishedVersionNumber))
			.ToListAsync(ct);
	}

	/// <summary>
	/// Ids that belong to no notation element are missing from the dictionary. An id that appears
	/// under two elements would make ToDictionaryAsync throw on the duplicate key.
	/// </summary>
	public async Task<Dictionary<int, string>> LoadNodeTemplateToTypeMapAsync(
		IReadOnlyCollection<int> nodeTemplateIds,
		CancellationToken ct)
	{
		if (nodeTemplateIds.Count == 0)
		{
			return [];
		}

		// For each notation element, keep the node templates whose id is in our set
		// and project (NodeTemplateId, element name).
		var rows = await _db.NotationElements.AsNoTracking()
			.SelectMany(ne => ne.NodeTemplates
				.Where(nt => nodeTemplateIds.Contains(nt.Id))
				.Select(nt => new { NodeTemplateId = nt.Id, NodeType = ne.Name }))
			.ToDictionaryAsync(x => x.NodeTemplateId, x => x.NodeType, ct);

		return rows;
	}

	/// <summary>
	/// Each projection row is returned as a slice carrying its map, branch and stored nodes.
	/// </summary>
	public async Task<IReadOnlyList<MapProjectionSlice>> LoadProjectionsAsync(
		IReadOnlyCollection<Guid> mapIds,
		CancellationToken ct)
	{
		if (mapIds.Count == 0)
		{
			return [];
		}

		return await _db.MapProjections.AsNoTracking()
			.Where(p => mapIds.Contains(p.MapId))
			.Select(p => new MapProjectionSlice(p.MapId, p.BranchId, p.Nodes))
			.ToListAsync(ct);
	}

	public async Task<IReadOnlyList<AnalyticEffectivePropertyValue>> LoadDraftCascadeValuesAsync(
		IReadOnlyCollection<Guid> mapIds,
		IReadOnlyCollection<Guid> branchIds,
		IReadOnlyCollection<Guid> nodeIds,
		CancellationToken ct)
	{
		// All three sets are required, and the query matches map, branch and node independently of
		// one another, keeping values that belong to nodes only.
		if (mapIds.Count == 0 || branchIds.Count == 0 || nodeIds.Count == 0)
		{
			return [];
		}

		return await _db.AnalyticEffectivePropertyValues.AsNoTracking()
			.Where(v => mapIds.Contains(v.MapId)
				&& branchIds.Contains(v.BranchId)
				&& nodeIds.Contains(v.ElementId)
				&& v.ElementType == PropertyElementType.Node)
			.ToListAsync(ct);
	}

	public async Task<IReadOnlyList<ProductPropertyValue>> LoadProductCascadeValuesAsync(
		IReadOnlyCollection<Guid> mapIds,
		IReadOnlyCollection<Guid> nodeIds,
		CancellationToken ct)
	{
		// Both sets are required, and the result holds values of node elements only.
		if (mapIds.Count == 0 || nodeIds.Count == 0)
		{
			return [];
		}

		// Filter by map+node only; no branch scoping.
		return await _db.ProductPropertyValues.AsNoTracking()
			.Where(v => mapIds.Contains(v.MapId)
				&& nodeIds.Contains(v.ElementId)
				&& v.ElementType == PropertyElementType.Node)
			.ToListAsync(ct);
	}
}
