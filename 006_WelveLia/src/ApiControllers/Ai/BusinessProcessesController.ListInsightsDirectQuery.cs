/*
 * Returns one page of a business process's insights, newest first, after checking that the caller
 * has reader access. It queries insights whose process map belongs to the process and skips any
 * with a SuppressedByRuleId. Optional filters are added on top, the rows are cut to the limit, and
 * the result is mapped to DTOs. The includeResolved flag decides which timestamp is used,
 * CreatedAt or LastSeenAt, for both the before cut-off and the sort order, so the two always
 * match.
 */
using System.ComponentModel.DataAnnotations;
using MapsterMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Models.Graph;
using WelveLia.Shared.Enums;

namespace WelveLia.ApiControllers.Ai
{
    public partial class BusinessProcessesController : ControllerBase
    {
        /// <summary>
        /// GET: api/v1/business-processes/{id}/insights
        /// Returns insights across all map snapshots of the given business process, filtered + paginated.
        /// Filters: severity, category, surface, includeResolved, includeDismissed, before, limit.
        /// </summary>
        [HttpGet("{id:guid}/insights")]
        [ProducesResponseType(typeof(List<BusinessProcessInsightDto>), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status403Forbidden)]
        public async Task<IActionResult> ListInsightsAsync(
            Guid id,
            [FromQuery] string severity = null,
            [FromQuery] string category = null,
            [FromQuery] string surface = null,
            [FromQuery] bool includeResolved = false,
            [FromQuery] bool includeDismissed = false,
            [FromQuery] DateTime? before = null,
            [FromQuery] int limit = 50)
        {
            // The check asks for the Reader role and ignores licensing. The request's abort token
            // is passed through so a cancelled call stops the lookup.
            var hasAccess = await _accessGuard.HasAccessIgnoringLicenseAsync(
                User, id, AccessRole.Reader, HttpContext.RequestAborted);
            // Access is checked before the limit, so a caller without access gets 403 even if the
            // limit is invalid.
            if (!hasAccess) return Forbid();

            // Values from 1 to 200 are accepted. For example, 0 or 201 returns 400, and the
            // default is 50.
            if (limit <= 0 || limit > 200)
            {
                return BadRequest(new { error = "limit ∈ (0, 200]" });
            }

            // Join PigInsight → PigProcessMap so we filter to this business process only.
            var query = _aiDbContext.PigInsights
                .AsNoTracking()
                .Where(insight => insight.ProcessMap.BusinessProcessId == id)
                .Where(insight => insight.SuppressedByRuleId == null);

            // By default only rows with Status "Active" are kept. When includeResolved is set,
            // rows of any status are returned.
            if (!includeResolved)
            {
                query = query.Where(insight => insight.Status == "Active");
            }
            // This filter is separate from the status filter. A dismissed insight can still be
            // Active.
            if (!includeDismissed)
            {
                query = query.Where(insight => !insight.IsDismissed);
            }
            // Severity, category and surface must match exactly. A null, empty or whitespace-only
            // value adds no filter.
            if (!string.IsNullOrWhiteSpace(severity))
            {
                query = query.Where(insight => insight.Severity == severity);
            }
            if (!string.IsNullOrWhiteSpace(category))
            {
                query = query.Where(insight => insight.Category == category);
            }
            if (!string.IsNullOrWhiteSpace(surface))
            {
                query = query.Where(insight => insight.Surface == surface);
            }
            // The comparison is strict (<) and uses the same field as the sort below. Rows stamped
            // exactly at the cut-off are left out.
            if (before.HasValue)
            {
                query = includeResolved
                    ? query.Where(insight => insight.CreatedAt < before.Value)
                    : query.Where(insight => insight.LastSeenAt < before.Value);
            }

            // Order by most-recent activity first. Include resolved/dismissed tabs
            // should expose the newest terminal decisions before older ones.
            var ordered = includeResolved
                ? query.OrderByDescending(insight => insight.CreatedAt)
                : query.OrderByDescending(insight => insight.LastSeenAt);

            // Take is applied before Select, so the database applies the limit. The projection
            // reads only the listed columns.
            var insights = await ordered
                .Take(limit)
                .Select(insight => new
                {
                    insight.Id,
                    insight.ProcessMapId,
                    insight.DiscoveryContextId,
                    insight.Category,
                    insight.Surface,
                    insight.Severity,
                    insight.Title,
                    insight.Description,
                    insight.Recommendations,
                    insight.CreatedAt,
                    insight.IsDismissed,
                    insight.RelatedEntityId,
                    insight.Confidence,
                    insight.Source,
                    insight.EvidenceJson,
                    insight.Status,
                    insight.OccurrenceCount,
                    insight.LastSeenAt,
                })
                .ToListAsync(HttpContext.RequestAborted);

            // The mapping runs in memory. BusinessProcessId comes from the route id, which every
            // row matched, and ProcessMapId is exposed as MapSnapshotId.
            var dtos = insights.Select(insight => new BusinessProcessInsightDto
            {
                Id = insight.Id,
                BusinessProcessId = id,
                MapSnapshotId = insight.ProcessMapId,
                DiscoveryContextId = insight.DiscoveryContextId,
                Category = insight.Category,
                Surface = insight.Surface,
                Severity = insight.Severity,
                Title = insight.Title,
                Description = insight.Description,
                Recommendations = insight.Recommendations,
                CreatedAt = insight.CreatedAt,
                IsDismissed = insight.IsDismissed,
                RelatedEntityId = insight.RelatedEntityId,
                Confidence = insight.Confidence,
                Source = insight.Source,
                EvidenceJsonRedacted = insight.EvidenceJson,
                Status = insight.Status,
                OccurrenceCount = insight.OccurrenceCount,
                LastSeenAt = insight.LastSeenAt,
            }).ToList();

            // If no rows match, the response is 200 with an empty list.
            return Ok(dtos);
        }
    }
}
