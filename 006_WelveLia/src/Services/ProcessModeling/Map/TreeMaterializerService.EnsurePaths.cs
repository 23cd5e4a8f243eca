/*
 * Upserts one hierarchy row per requested map into the table mapped to entity type TPath, reading
 * map details from the Maps set on _db. Maps are read with query filters ignored; if fewer come
 * back than there are distinct requested ids, the read is retried after a short delay.
 * Soft-deleted maps are then dropped, and the rest go into one multi-row INSERT run as raw SQL
 * with positional parameters. Rows that already exist keep their other columns, and only
 * NotationVariant and LastUpdatedAt are overwritten.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Interfaces.ProcessModeling.Tree;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.ProcessModeling.Map;

#region view + computed

public partial class TreeMaterializerService : ITreeMaterializerService
{
    /// <summary>
    /// Generic method — works for any entity type with MapId as the key.
    /// Checks if a path exists; if not, creates it.
    /// Uses ON CONFLICT for inserts — safe even if concurrent project handlers create the same map.
    /// Retries up to twice if the map is not yet visible (handles read-after-write consistency lag).
    /// </summary>
    /// <param name="mapIds">Map to ensure exist in its hierarchy tree view.</param>
    /// <param name="ct">Cancellation token to abort process.</param>
    private async Task EnsurePathExistsAsync<TPath>(IReadOnlyCollection<Guid> mapIds, CancellationToken ct)
        where TPath : BaseHierarchy, new()
    {
        // The schema and table names are interpolated straight into the SQL text below as quoted
        // identifiers, not passed as parameters.
        var (schema, table) = GetTableName<TPath>();

        // Attempts 0 and 1 can retry. Attempt 2 always falls through with whatever maps were
        // found.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // Global query filters are bypassed so filtered-out maps are still read, and
            // soft-deleted ones are excluded explicitly further down.
            var maps = await _db.Maps
                .AsNoTracking()
                .IgnoreQueryFilters()
                .Where(m => mapIds.Contains(m.Id))
                .Select(m => new
                {
                    m.Id,
                    m.Title,
                    m.Level,
                    m.Notation,
                    m.NotationVariant,
                    m.CreatedOn,
                    m.Identifier,
                    m.DeletedOn,
                    ApprovalStatus = m.ApprovalProcess != null
                        ? m.ApprovalProcess.CurrentState
                        : ApprovalState.New,
                    ApproveDate = m.ApprovalProcess != null
                        ? m.ApprovalProcess.PublishDateTime
                        : (DateTime?)null
                })
                .ToArrayAsync(ct);

            // Comparing with the distinct count keeps duplicate ids from looking like missing
            // maps. For example, ids {A, A, B} with both maps found gives 2 == 2.
            if (maps.Length != mapIds.Distinct().Count())
            {
                if (attempt < 2)
                {
                    _logger.LogWarning(
                        "EnsurePathExistsAsync: Maps {MapId} not found in Maps table (attempt {Attempt}/{MaxRetries}), retrying...",
                        string.Join(", ", mapIds.Select(m => m.ToString())),
                        attempt + 1,
                        3);
                    // The waits are 100 ms after the first attempt and 200 ms after the second,
                    // and cancelling ct ends the wait.
                    await Task.Delay(100 * (attempt + 1), ct);
                    continue;
                }

                // No exception is raised here, so the upsert proceeds with the subset that was
                // found.
                _logger.LogError(
                    "EnsurePathExistsAsync: Some of maps {MapId} not found after {MaxRetries} retries, creating hierarchy for found maps only",
                    string.Join(", ", mapIds.Select(m => m.ToString())),
                    3);
            }

            // Exclude soft-deleted maps to prevent materializing them in the tree
            var deletedMapIds = maps.Where(m => m.DeletedOn.HasValue).Select(m => m.Id).ToList();
            if (deletedMapIds.Count > 0)
            {
                _logger.LogWarning(
                    "EnsurePathExistsAsync: Skipping {Count} soft-deleted maps: {MapIds}",
                    deletedMapIds.Count,
                    string.Join(", ", deletedMapIds));
                maps = maps.Where(m => !m.DeletedOn.HasValue).ToArray();
            }

            // Returning here also keeps an INSERT with an empty VALUES list from being built.
            if (maps.Length == 0)
                return;

            // Insert or update the branch node
            var parameters = new List<object>();
            foreach (var m in maps)
            {
                // Each map contributes exactly 11 values, and their order must match both the
                // column list and the placeholder offsets below. The Path value is the id with
                // hyphens replaced by underscores, cast to ltree as a single label. ApproveDate
                // may be null and is passed through as is.
                parameters.AddRange([
                    m.Id,
                    m.Id.ToString().Replace('-', '_'),
                    m.Title ?? string.Empty,
                    (short)m.Level,
                    m.Notation ?? "",
                    m.NotationVariant,
                    m.Identifier,
                    (int)m.ApprovalStatus,
                    m.ApproveDate!,
                    DateTimeOffset.UtcNow,
                    m.CreatedOn
                ]);
            }

            // Upsert: new maps are inserted, existing ones get their NotationVariant and LastUpdatedAt refreshed.
            var sql = $"""
                        INSERT INTO "{schema}"."{table}"
                        ("MapId", "Path", "Title", "Level", "Notation", "NotationVariant", "Identifier", "Status", "ApproveDate", "LastUpdatedAt", "CreatedOn")
                        VALUES
                        {string.Join(",\n",
                            Enumerable.Range(0, maps.Length)
                                .Select(i => $"(@p{i * 11}, @p{i * 11 + 1}::ltree, @p{i * 11 + 2}, @p{i * 11 + 3}, @p{i * 11 + 4}, @p{i * 11 + 5}, @p{i * 11 + 6}, @p{i * 11 + 7}, @p{i * 11 + 8}, @p{i * 11 + 9}, @p{i * 11 + 10})"))}
                        ON CONFLICT ("MapId") DO UPDATE SET
                        "NotationVariant" = EXCLUDED."NotationVariant",
                        "LastUpdatedAt" = EXCLUDED."LastUpdatedAt"
                        """;

            // The placeholders are bound by position from the flat list. The map at index 2 uses
            // @p22 through @p32, and two maps make 22 parameters.
            var rowsAffected = await _db.Database.ExecuteSqlRawAsync(sql, parameters, ct);
            if (rowsAffected == 0)
            {
                _logger.LogDebug(
                    "EnsurePathExistsAsync: Record for MapIds={MapId} already exists in {Table}, skipping",
                    string.Join(", ", mapIds),
                    table);
            }
            // The loop repeats only through the continue above, so the SQL runs at most once per
            // call.
            return;
        }
    }
}
#endregion
