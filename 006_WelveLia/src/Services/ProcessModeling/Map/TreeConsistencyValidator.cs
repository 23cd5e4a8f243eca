/*
 * Compares the AnalyticHierarchy and ProductHierarchy tables against map projections, maps and
 * published versions, and reports any drift as readable issue strings plus logged warnings.
 * ValidateAsync runs the analytic check and then the product check on the same database context,
 * each filling its own list, and wraps both lists in a TreeValidationResult. Each check looks for
 * three things: maps missing from the hierarchy, hierarchy rows whose map no longer exists, and
 * live edges whose child ltree path is not under the parent path. All queries are no-tracking
 * reads, so nothing is changed in the database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// Cross-validates AnalyticHierarchy / ProductHierarchy tables against canonical source tables (Maps/PublishedVersions)
/// Detects drift as missing entries (product projection not yet caught up), phantom entries (deleted map), and ltree prefix inconsistency
/// </summary>
public class TreeConsistencyValidator
{
    /// <summary>
    /// Shared by both checks. Its calls are awaited one after another because a single EF Core
    /// context does not allow overlapping operations.
    /// </summary>
    private readonly PSDatabaseContext _db;
    private readonly ILogger<TreeConsistencyValidator> _logger;

    public TreeConsistencyValidator(PSDatabaseContext db, ILogger<TreeConsistencyValidator> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// Empty lists in the result mean no drift was found. The two checks must stay sequential, not
    /// run through Task.WhenAll, because they share one context.
    /// </summary>
    public async Task<TreeValidationResult> ValidateAsync(CancellationToken ct)
    {
        var analyticIssues = new List<string>();
        var productIssues = new List<string>();
        await ValidateAnalyticTreeAsync(analyticIssues, ct);
        await ValidateProductTreeAsync(productIssues, ct);
        return new TreeValidationResult(analyticIssues, productIssues);
    }

    /// <summary>
    /// Appends messages to the given list and never throws for drift; the list itself is the
    /// report.
    /// </summary>
    private async Task ValidateAnalyticTreeAsync(List<string> issues, CancellationToken ct)
    {
        // All active map Ids (source of truth from Maps table)
        var activeMapIds = await _db.MapProjections.AsNoTracking()
            .Where(p => !p.IsDeleted)
            .Select(p => p.MapId)
            .Distinct()
            .Where(mapId => _db.Maps.Any(m => m.Id == mapId))
            .ToListAsync(ct);

        // A hash set makes each membership test in the missing-map filter constant-time.
        var hierarchyMapIds = await _db.AnalyticHierarchies.AsNoTracking()
            .Select(h => h.MapId)
            .ToHashSetAsync(ct);

        // Missing: in Maps but not in hierarchy
        var missing = activeMapIds.Where(id => !hierarchyMapIds.Contains(id)).ToList();
        // Only the first five ids go into the message. For example, 12 missing maps give a count
        // of 12 with five sample ids.
        if (missing.Count > 0)
        {
            var sample = string.Join(", ", missing.Take(5));
            issues.Add($"AnalyticHierarchy: {missing.Count} active maps missing from hierarchy (sample: {sample})");
            _logger.LogWarning("Tree consistency: {Count} active maps missing from AnalyticHierarchy", missing.Count);
        }

        // Phantoms: in hierarchy but not in Maps
        var phantoms = await _db.AnalyticHierarchies.AsNoTracking()
            .Where(h => !_db.Maps.Any(m => m.Id == h.MapId))
            .Select(h => h.MapId)
            .ToListAsync(ct);

        // The count is of hierarchy rows, not distinct maps, since this query does not apply
        // Distinct.
        if (phantoms.Count > 0)
        {
            var sample = string.Join(", ", phantoms.Take(5));
            issues.Add($"AnalyticHierarchy: {phantoms.Count} phantom records for deleted/missing maps (sample: {sample})");
            _logger.LogWarning("Tree consistency: {Count} phantom hierarchy records for deleted maps detected", phantoms.Count);
        }

        // Ltree prefix inconsistency: edges where child path is not a descendant of parent path
        var edges = await _db.MapLinkEdges.AsNoTracking()
            .Where(e => !e.IsDeleted)
            .Select(e => new { e.ParentMapId, e.ChildMapId })
            .ToListAsync(ct);

        // The raw count query is skipped when there are no live edges. The loaded edge list is
        // used only for this emptiness test.
        if (edges.Count > 0)
        {
            // In ltree, <@ means "descendant of or equal to", so a child whose path equals its
            // parent's path passes. The inner joins drop any edge whose parent or child has no
            // hierarchy row, so such edges are not counted here. EF Core maps a scalar SqlQueryRaw
            // result from a column named "Value", which is why the alias is set. COUNT always
            // returns one row, so FirstOrDefaultAsync yields the count.
            var inconsistentCountResult = await _db.Database
                .SqlQueryRaw<int>(
                    """
                    SELECT COUNT(*)::int AS "Value"
                    FROM "BusinessKit"."MapLinkEdges" e
                    JOIN "BusinessKit"."AnalyticHierarchies" parent_h ON parent_h."MapId" = e."ParentMapId"
                    JOIN "BusinessKit"."AnalyticHierarchies" child_h ON child_h."MapId" = e."ChildMapId"
                    WHERE NOT e."IsDeleted"
                      AND NOT (child_h."Path" <@ parent_h."Path")
                    """)
                .FirstOrDefaultAsync(ct);
            var inconsistentCount = inconsistentCountResult;
            if (inconsistentCount > 0)
            {
                issues.Add($"AnalyticHierarchy: {inconsistentCount} edges where child path is not descendant of parent path");
                _logger.LogWarning("Tree consistency: {Count} edges with inconsistent ltree paths", inconsistentCount);
            }
        }
    }

    /// <summary>
    /// Unlike the analytic check, this set does not require a row in Maps. It only needs a
    /// published version plus a non-deleted projection.
    /// </summary>
    private async Task ValidateProductTreeAsync(List<string> issues, CancellationToken ct)
    {
        // All maps that have at least one published version (proxy for "in product graph")
        var publishedMapIds = await _db.PublishedVersions.AsNoTracking()
            .Where(p => _db.MapProjections.Any(mp => mp.MapId == p.MapId && !mp.IsDeleted))
            .Select(p => p.MapId)
            .Distinct()
            .ToListAsync(ct);

        var productHierarchyMapIds = await _db.ProductHierarchies.AsNoTracking()
            .Select(h => h.MapId)
            .ToHashSetAsync(ct);

        var missing = publishedMapIds.Where(id => !productHierarchyMapIds.Contains(id)).ToList();
        if (missing.Count > 0)
        {
            var sample = string.Join(", ", missing.Take(5));
            issues.Add($"ProductHierarchy: {missing.Count} published maps missing from hierarchy (sample: {sample})");
            _logger.LogWarning("Tree consistency: {Count} published maps missing from ProductHierarchy", missing.Count);
        }

        var phantoms = await _db.ProductHierarchies.AsNoTracking()
            .Where(h => !_db.Maps.Any(m => m.Id == h.MapId))
            .Select(h => h.MapId)
            .ToListAsync(ct);

        if (phantoms.Count > 0)
        {
            var sample = string.Join(", ", phantoms.Take(5));
            issues.Add($"ProductHierarchy: {phantoms.Count} phantom records for deleted/missing maps (sample: {sample})");
            _logger.LogWarning("Tree consistency: {Count} phantom product hierarchy records for deleted maps detected", phantoms.Count);
        }

        // Only edges on the source branch of the parent map's latest published version are
        // checked. DISTINCT ON with descending PublishedVersionNumber keeps the highest version
        // per map. For example, if version 1 came from branch A and version 2 from branch B, only
        // branch B edges count. Unlike the analytic check, this query runs even when there are no
        // edges.
        var inconsistentCountResult = await _db.Database
            .SqlQueryRaw<int>(
                """
                SELECT COUNT(*)::int AS "Value"
                FROM "BusinessKit"."ProductLinkEdges" e
                JOIN (
                    SELECT DISTINCT ON ("MapId") "MapId", "SourceBranchId"
                    FROM "EventStore"."PublishedVersions"
                    ORDER BY "MapId", "PublishedVersionNumber" DESC
                ) pv ON pv."MapId" = e."ParentMapId" AND pv."SourceBranchId" = e."BranchId"
                JOIN "BusinessKit"."ProductHierarchies" parent_h ON parent_h."MapId" = e."ParentMapId"
                JOIN "BusinessKit"."ProductHierarchies" child_h ON child_h."MapId" = e."ChildMapId"
                WHERE NOT e."IsDeleted"
                  AND NOT (child_h."Path" <@ parent_h."Path")
                """)
            .FirstOrDefaultAsync(ct);
        var inconsistentCount = inconsistentCountResult;
        if (inconsistentCount > 0)
        {
            issues.Add($"ProductHierarchy: {inconsistentCount} edges where child path is not descendant of parent path");
            _logger.LogWarning("Tree consistency: {Count} product edges with inconsistent ltree paths", inconsistentCount);
        }
    }
}
