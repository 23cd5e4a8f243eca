/*
 * Returns the stored run-by-run history of one insight within a business process. The caller needs
 * Reader access to the process, checked without regard to licence. Matching snapshot rows are read
 * untracked, newest run first, then turned into InsightSnapshotDto values whose recommendations
 * and evidence are parsed from their stored text.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using WelveLia.Infrastructure.Auth;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Infrastructure.Features;
using WelveLia.AI.Services.Intelligence;
using WelveLia.Shared.Enums;

namespace WelveLia.ApiControllers.Ai;

public partial class BusinessProcessesController : ControllerBase
{
    /// <summary>Snapshots of one insight of a business process — newest first.</summary>
    [HttpGet("{id:guid}/insight-snapshots")]
    public async Task<IActionResult> ListInsightSnapshots(Guid insightId, Guid id)
    {
        // The check is against the process id from the route, not the insight id.
        if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Reader, HttpContext.RequestAborted))
        {
            // No snapshot query runs when access fails.
            return Forbid();
        }

        // Filtering on both ids means an insight belonging to another process yields an empty list
        // rather than an error.
        var rows = await _aiDbContext.PigInsightSnapshots.AsNoTracking()
            .Where(snapshot => snapshot.InsightId == insightId && snapshot.BusinessProcessId == id)
            .OrderByDescending(static snapshot => snapshot.RunAt)
            .Select(static snapshot => new
            {
                snapshot.RunAt,
                snapshot.DiscoveryContextId,
                snapshot.StatusAtRun,
                snapshot.OccurrenceCountAtRun,
                snapshot.Category,
                snapshot.Severity,
                snapshot.Title,
                snapshot.Description,
                snapshot.Recommendations,
                snapshot.EvidenceJson,
            })
            .ToListAsync(HttpContext.RequestAborted);

        // Parsing runs in memory after the query, so these helpers need not translate to SQL.
        var dto = rows.Select(row => new InsightSnapshotDto(
            row.RunAt,
            row.DiscoveryContextId,
            row.StatusAtRun,
            row.OccurrenceCountAtRun,
            row.Category,
            row.Severity,
            row.Title,
            row.Description,
            InsightRecommendations.Parse(row.Recommendations),
            ParseEvidence(row.EvidenceJson))).ToList();

        // An empty list is returned as 200 with an empty array.
        return Ok(dto);
    }
}
