/*
 * Serves read and write HTTP endpoints for one business process, identified by the route id. The
 * read endpoints cover performance metrics from the latest completed discovery run, an overview of
 * dashboard counts and ingestion data state, the analysis scope, a narrative, and layered insights
 * with their history. The write endpoints record feedback on insights, dismiss or restore them,
 * and refresh suppression-rule proposals. Every action asks _accessGuard, ignoring licence state,
 * before reading or changing data: Reader for reads, Manager for changes. Insight mutations also
 * confirm through InsightBelongsToProcessAsync that the insight is part of the process, then hand
 * the work to _memoryStore.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Models.Discovery;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.BusinessProcesses;
using WelveLia.AI.Services.Ingestion;
using WelveLia.AI.Services.Memory;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Mining.Models;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;
using System.Text.Json;

namespace WelveLia.ApiControllers.Ai;

public partial class BusinessProcessesController : ControllerBase
{
    /// <summary>
    /// Returns 404 in each of four cases: no completed run, no stored metrics JSON, unparseable
    /// JSON, or JSON that deserializes to null. Each case has its own message so clients can tell
    /// them apart.
    /// </summary>
    [HttpGet("{id:guid}/performance")]
    public async Task<IActionResult> GetPerformance([LicenseEntityId] Guid id)
    {
        var hasAccess = await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Reader, HttpContext.RequestAborted);

        if (!hasAccess)
        {
            return Forbid();
        }

        // Only runs whose status string is "Completed" qualify. Sorting on CompletedAt falls back
        // to StartedAt, so a completed run without a completion timestamp still ranks by its start
        // time.
        var run = await _aiDbContext.DiscoveryPipelineRuns
            .AsNoTracking()
            .Where(item => item.BusinessProcessId == id && item.Status == "Completed")
            .OrderByDescending(item => item.CompletedAt ?? item.StartedAt)
            .FirstOrDefaultAsync(HttpContext.RequestAborted);

        if (run is null)
        {
            return NotFound(new ApiResponse<string>("Нет завершённого прогона"));
        }

        if (string.IsNullOrEmpty(run.PerformanceResultsJson))
        {
            return NotFound(new ApiResponse<string>("Метрики производительности недоступны для этого прогона"));
        }

        PerformanceAnalysisResult? performance;

        try
        {
            // The JSON literal null deserializes to null without throwing, so it is handled by the
            // check below rather than by this catch.
            performance = JsonSerializer.Deserialize<PerformanceAnalysisResult>(run.PerformanceResultsJson);
        }
        catch (JsonException)
        {
            return NotFound(new ApiResponse<string>("Не удалось разобрать метрики производительности"));
        }

        if (performance is null)
        {
            return NotFound(new ApiResponse<string>("Метрики производительности пусты"));
        }

        // The mapper receives both the run and the parsed metrics, so the response can carry run
        // details next to the numbers.
        return Ok(BusinessProcessRunDtoMapper.ToPerformance(run, performance));
    }

    [HttpGet("{id:guid}/overview")]
    public async Task<IActionResult> GetOverview(Guid id)
    {
        var hasAccess = await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Reader, HttpContext.RequestAborted);

        if (!hasAccess)
        {
            return Forbid();
        }

        var ct = HttpContext.RequestAborted;

        var process = await _aiDbContext.BusinessProcesses
            .AsNoTracking()
            .FirstOrDefaultAsync(bp => bp.Id == id, ct);

        if (process is null)
        {
            return NotFound(new ApiResponse<string>("Бизнес-процесс не найден"));
        }

        // The process's own DefaultWindowDays sets the look-back for the windowed counts below.
        // For example, 30 means runs and insights created within the last 30 days (UTC) are
        // counted.
        var recentWindow = DateTime.UtcNow.AddDays(-process.DefaultWindowDays);

        // The latest run by StartedAt, whatever its status. Unlike GetPerformance, this may be a
        // running or failed run.
        var lastRun = await _aiDbContext.DiscoveryPipelineRuns
            .AsNoTracking()
            .Where(run => run.BusinessProcessId == id)
            .OrderByDescending(run => run.StartedAt)
            .FirstOrDefaultAsync(ct);

        // Counts every run started inside the window, failed ones included; failedRuns below is a
        // subset of this number.
        var totalRuns = await _aiDbContext.DiscoveryPipelineRuns
            .Where(run => run.BusinessProcessId == id && run.StartedAt >= recentWindow)
            .CountAsync(ct);

        var failedRuns = await _aiDbContext.DiscoveryPipelineRuns
            .Where(run => run.BusinessProcessId == id && run.StartedAt >= recentWindow && run.Status == "Failed")
            .CountAsync(ct);

        // Alerts are not limited to the window: every unacknowledged alert for the process is
        // counted.
        var unreadAlerts = await _aiDbContext.ComparisonRuleAlerts
            .Where(alert => alert.BusinessProcessId == id && !alert.Acknowledged)
            .CountAsync(ct);

        var activeDirectives = await _aiDbContext.PigDirectives
            .Where(directive => directive.BusinessProcessId == id && directive.Status == DirectiveStatus.Active)
            .CountAsync(ct);

        var activeRules = await _aiDbContext.ComparisonRules
            .Where(rule => rule.BusinessProcessId == id && rule.Status == "Active")
            .CountAsync(ct);

        // Insights are tied to the process through their process map. Dismissed ones, ones
        // suppressed by a rule, and ones whose status is not "Active" are excluded.
        var recentInsights = await _aiDbContext.PigInsights
            .Where(insight => insight.ProcessMap.BusinessProcessId == id
                              && insight.CreatedAt >= recentWindow
                              && !insight.IsDismissed
                              && insight.SuppressedByRuleId == null
                              && insight.Status == "Active")
            .CountAsync(ct);

        // All ingestion jobs for the process are loaded into memory, because both the
        // materializing lookup and the data-state resolver work on the full list.
        var jobs = await _aiDbContext.IngestionJobs
            .AsNoTracking()
            .Where(job => job.BusinessProcessId == id)
            .ToListAsync(ct);

        // A materializing job's DiscoveryContextId is matched against run ids. Jobs without one
        // are skipped, and Distinct drops duplicates when several jobs point to the same run.
        var materializingRunIds = jobs
            .Where(job => job.Status == IngestionStatus.Materializing && job.DiscoveryContextId.HasValue)
            .Select(job => job.DiscoveryContextId!.Value)
            .Distinct()
            .ToList();

        // Only the 20 newest runs are fetched, and each is projected to four fields to keep the
        // query light for the resolver.
        var recentRuns = await _aiDbContext.DiscoveryPipelineRuns
            .AsNoTracking()
            .Where(run => run.BusinessProcessId == id)
            .OrderByDescending(run => run.StartedAt)
            .Take(20)
            .Select(run => new DiscoveryPipelineRun
            {
                Id = run.Id,
                BusinessProcessId = run.BusinessProcessId,
                Status = run.Status,
                StartedAt = run.StartedAt
            })
            .ToListAsync(ct);

        // Runs referenced by materializing jobs but older than the 20 newest are fetched
        // separately so the resolver still sees them. For example, if a job points to the
        // 25th-newest run, that run is appended here. The BusinessProcessId filter keeps runs of
        // other processes out.
        var missingRunIds = materializingRunIds.Except(recentRuns.Select(run => run.Id)).ToList();
        if (missingRunIds.Count > 0)
        {
            recentRuns.AddRange(
                await _aiDbContext.DiscoveryPipelineRuns
                    .AsNoTracking()
                    .Where(run => run.BusinessProcessId == id && missingRunIds.Contains(run.Id))
                    .Select(run => new DiscoveryPipelineRun
                    {
                        Id = run.Id,
                        BusinessProcessId = run.BusinessProcessId,
                        Status = run.Status,
                        StartedAt = run.StartedAt
                    })
                    .ToListAsync(ct));
        }

        // The resolver derives the overall state, the active ingestion and the last failed
        // ingestion from jobs, runs and the current UTC time.
        var dataState = BusinessProcessDataStateResolver.Resolve(jobs, recentRuns, DateTime.UtcNow);

        // The state enum name is converted with the camel-case policy, which lowercases its
        // leading letter. The last argument is a second access check that reports whether the
        // caller also holds the Manager role for this process.
        var dto = new BusinessProcessOverviewDto(
            process.Id,
            process.Name,
            process.Observability,
            process.ObservabilityResumeAt,
            process.ObservabilityReason,
            lastRun is null ? null : BusinessProcessRunDtoMapper.ToSummary(lastRun),
            totalRuns,
            failedRuns,
            unreadAlerts,
            activeDirectives,
            activeRules,
            recentInsights,
            JsonNamingPolicy.CamelCase.ConvertName(dataState.State.ToString()),
            dataState.ActiveIngestion is null ? null : IngestionJobSnapshot.From(dataState.ActiveIngestion),
            dataState.LastFailedIngestion is null ? null : IngestionJobSnapshot.From(dataState.LastFailedIngestion),
            await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Manager, HttpContext.RequestAborted)
        );

        return Ok(dto);
    }

    /// <summary>
    /// The optional from/to bounds go straight to the resolver, which decides the effective window;
    /// the anchor enum is returned by its name.
    /// </summary>
    [HttpGet("{id:guid}/analysis-scope")]
    [ProducesResponseType(typeof(AnalysisScopeDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> GetAnalysisScope([LicenseEntityId] Guid id, [FromQuery] DateTime? from = null, [FromQuery] DateTime? to = null)
    {
        var hasAccess = await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Reader, HttpContext.RequestAborted);

        if (!hasAccess)
        {
            return Forbid();
        }

        var scope = await _analysisScopeResolver.ResolveAsync(id, from, to, HttpContext.RequestAborted);

        return Ok(new AnalysisScopeDto(
            scope.From,
            scope.To,
            scope.DataSpanStart,
            scope.DataSpanEnd,
            scope.DefaultWindowDays,
            scope.Anchor.ToString(),
            scope.HasWindow));
    }

    [HttpGet("{id:guid}/narrative")]
    public async Task<IActionResult> GetNarrative([LicenseEntityId] Guid id, [FromQuery] int? windowDays = null)
    {
        var hasAccess = await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Reader, HttpContext.RequestAborted);

        if (!hasAccess)
        {
            return Forbid();
        }

        var ct = HttpContext.RequestAborted;
        // A null result is answered as process-not-found; otherwise the resolved number of days is
        // passed to the narrative service.
        var resolvedWindow = await ResolveWindowDaysAsync(id, windowDays, ct);

        if (resolvedWindow is not { } resolvedDays)
        {
            return NotFound(new ApiResponse<string>("Бизнес-процесс не найден"));
        }

        try
        {
            // The result says whether the narrative came from cache, and that flag is forwarded to
            // the client.
            var result = await _narrativeService.GetOrGenerateAsync(id, resolvedDays, ct);

            return Ok(new BusinessProcessNarrativeDto(
                result.BusinessProcessId,
                result.WindowDays,
                result.Narrative,
                result.GeneratedAt,
                result.FromCache));
        }
        catch (ArgumentOutOfRangeException)
        {
            // An ArgumentOutOfRangeException from the service becomes a 400 whose message gives
            // the accepted range, above 0 and up to 3650.
            return BadRequest(new ApiResponse<string>("windowDays ∈ (0, 3650]"));
        }
    }

    [HttpGet("{id:guid}/insights")]
    public async Task<IActionResult> ListInsights(
        [LicenseEntityId] Guid id,
        [FromQuery] int limit = 50,
        [FromQuery] DateTime? before = null,
        [FromQuery] string? severity = null,
        [FromQuery] string? category = null,
        [FromQuery] string? surface = null,
        [FromQuery] bool includeDismissed = false,
        [FromQuery] bool includeResolved = false)
    {
        // Validated before the access check, so an out-of-range limit gets 400 even for a caller
        // without access. 1 and 200 pass; 0 and 201 do not.
        if (limit is < 1 or > 200)
        {
            return BadRequest(new ApiResponse<string>("limit ∈ [1, 200]"));
        }

        var hasAccess = await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Reader, HttpContext.RequestAborted);

        if (!hasAccess)
        {
            return Forbid();
        }

        // The filters go to the memory store unchanged. The constructor takes surface last, which
        // differs from the parameter order of this action.
        var insights = await _memoryStore.ListLayeredInsightsAsync(
            id,
            new LayeredInsightQuery(limit, before, severity, category, includeDismissed, includeResolved, surface),
            HttpContext.RequestAborted);

        return Ok(insights);
    }

    [HttpGet("{id:guid}/insights/{insightId:guid}/history")]
    public async Task<IActionResult> ListInsightHistory([LicenseEntityId] Guid id, Guid insightId)
    {
        var hasAccess = await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Reader, HttpContext.RequestAborted);

        if (!hasAccess)
        {
            return Forbid();
        }

        // Both the process id and the insight id are passed, and the store returns the history
        // list as is.
        var history = await _memoryStore.ListInsightHistoryAsync(id, insightId, HttpContext.RequestAborted);

        return Ok(history);
    }

    [HttpPost("{id:guid}/insights/{insightId:guid}/feedback")]
    public async Task<IActionResult> RecordInsightFeedback([LicenseEntityId] Guid id, Guid insightId, [FromBody] InsightFeedbackInput input)
    {
        var hasAccess = await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Manager, HttpContext.RequestAborted);

        if (!hasAccess)
        {
            return Forbid();
        }

        // Without this check, a Manager of one process could act on another process's insight by
        // pairing it with their own process id in the route.
        var belongsToProcess = await InsightBelongsToProcessAsync(id, insightId);

        if (!belongsToProcess)
        {
            return NotFound();
        }

        // The user id comes from the caller's claims through UserDto and is stored as a string
        // along with the feedback and comment.
        var userId = new UserDto(User).Id;
        await _memoryStore.RecordInsightFeedbackAsync(insightId, input.Feedback, userId.ToString(), input.Comment, HttpContext.RequestAborted);

        return NoContent();
    }

    [HttpDelete("{id:guid}/insights/{insightId:guid}")]
    public async Task<IActionResult> DismissInsight([LicenseEntityId] Guid id, Guid insightId)
    {
        var hasAccess = await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Manager, HttpContext.RequestAborted);

        if (!hasAccess)
        {
            return Forbid();
        }

        var belongsToProcess = await InsightBelongsToProcessAsync(id, insightId);

        if (!belongsToProcess)
        {
            return NotFound();
        }

        // The DELETE form dismisses without a reason or user. The POST dismiss endpoint below also
        // records reason, user and comment.
        await _memoryStore.DismissInsightAsync(insightId, HttpContext.RequestAborted);

        return NoContent();
    }

    [HttpPost("{id:guid}/insights/{insightId:guid}/dismiss")]
    public async Task<IActionResult> DismissInsightWithReason([LicenseEntityId] Guid id, Guid insightId, [FromBody] InsightDismissInput input)
    {
        var hasAccess = await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Manager, HttpContext.RequestAborted);

        if (!hasAccess)
        {
            return Forbid();
        }

        var belongsToProcess = await InsightBelongsToProcessAsync(id, insightId);

        if (!belongsToProcess)
        {
            return NotFound();
        }

        var userId = new UserDto(User).Id;
        await _memoryStore.DismissInsightWithReasonAsync(insightId, input.Reason, userId.ToString(), input.Comment, HttpContext.RequestAborted);

        return NoContent();
    }

    [HttpPost("{id:guid}/insights/{insightId:guid}/restore")]
    public async Task<IActionResult> RestoreInsight([LicenseEntityId] Guid id, Guid insightId)
    {
        var hasAccess = await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Manager, HttpContext.RequestAborted);

        if (!hasAccess)
        {
            return Forbid();
        }

        var belongsToProcess = await InsightBelongsToProcessAsync(id, insightId);

        if (!belongsToProcess)
        {
            return NotFound();
        }

        // Restores a dismissed insight; it needs the same Manager role and ownership check as
        // dismissal.
        await _memoryStore.RestoreInsightAsync(insightId, HttpContext.RequestAborted);

        return NoContent();
    }

    [HttpGet("{id:guid}/insights/suppression-rules")]
    public async Task<IActionResult> ListSuppressionRules([LicenseEntityId] Guid id)
    {
        var hasAccess = await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Reader, HttpContext.RequestAborted);

        if (!hasAccess)
        {
            return Forbid();
        }

        // Archived (revoked) rules are left out, and the newest rules come first.
        var rows = await _aiDbContext.InsightSuppressionRules
            .AsNoTracking()
            .Where(rule => rule.BusinessProcessId == id && rule.Status != RuleStatus.Archived)
            .OrderByDescending(rule => rule.CreatedAt)
            .Select(rule => new SuppressionRuleDto(
                rule.Id,
                rule.FindingKey,
                rule.Category,
                rule.RelatedEntityId,
                rule.Action.ToString(),
                rule.Reason.ToString(),
                rule.Source.ToString(),
                rule.Status.ToString(),
                rule.TimesApplied,
                rule.CreatedAt))
            .ToListAsync(HttpContext.RequestAborted);

        return Ok(rows);
    }

    [HttpPost("{id:guid}/insights/suppression-rules/refresh")]
    public async Task<IActionResult> RefreshSuppressionProposals([LicenseEntityId] Guid id)
    {
        var hasAccess = await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Manager, HttpContext.RequestAborted);

        if (!hasAccess)
        {
            return Forbid();
        }

        // The service proposes new rules for the process; the response is then the updated list of
        // rules.
        await _suppressionService.ProposeRulesAsync(id, HttpContext.RequestAborted);

        // Reuses the list action, which runs its own Reader check again before querying, so the
        // caller gets the refreshed rules in the same response.
        return await ListSuppressionRules(id);
    }
}
