/*
 * Serves the copilot's HTTP endpoints: one returns insight cards for a discovery run, and three
 * hand a user's free-text intent to a graph or scenario compiler. The card endpoint uses the
 * controller's database context and access guard, checking in turn that the run exists, that the
 * caller may read its business process, and then loading the cards. Each intent endpoint gets its
 * compiler and rate limiter per request and runs the same steps: validate the intent, take a
 * rate-limit slot, compile, and return the result as 200.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.ApiControllers.Intelligence.Dto;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Services.Intelligence;
using WelveLia.AI.Services.Intelligence.GraphCopilot;
using WelveLia.AI.Services.Intelligence.Scenario;
using WelveLia.Application.DTOs.Intelligence;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Infrastructure.Features;
using WelveLia.Shared.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace WelveLia.ApiControllers;

public partial class ProcessIntelligenceApiController : ControllerBase
{
    // Returns insight cards for one discovery run, only if the caller has read access to the run's
    // business process. A read, so GET (without a method it answered every one, and the API document can describe none).
    [HttpGet]
    public async Task<IActionResult> GetCopilotLane(Guid contextId, CancellationToken cancellationToken)
    {
        // Read-only lookup without change tracking; a missing id yields null rather than an
        // exception.
        var pipelineRun = await this._aiDbContext.DiscoveryPipelineRuns
            .AsNoTracking()
            .FirstOrDefaultAsync(pipelineRun => pipelineRun.Id == contextId, cancellationToken);

        // An unknown id answers 404 before any access check runs.
        if (pipelineRun is null)
            return NotFound();

        // Access is judged on the run's business process, not on the run id, at the Reader role.
        if (!await this._accessGuard.HasAccessAsync(User, pipelineRun.BusinessProcessId, AccessRole.Reader, cancellationToken))
            return Forbid();

        // Leaves out cards that were dismissed or suppressed by a rule, keeps the 50 newest, and
        // projects in the query so only four columns are read.
        var cards = await this._aiDbContext.PigInsights
            .Where(insight =>
                insight.DiscoveryContextId == contextId &&
                !insight.IsDismissed &&
                insight.SuppressedByRuleId == null)
            .OrderByDescending(insight => insight.CreatedAt)
            .Take(50)
            .Select(insight => new InsightCardDto
            {
                Id = insight.Id.ToString(),
                Severity = insight.Severity,
                Title = insight.Title,
                Description = insight.Description
            })
            .ToListAsync(cancellationToken);

        // A run with no remaining insights still answers 200 with an empty list.
        return Ok(cards);
    }

    [HttpPost("graph-copilot/intent")]
    public async Task<IActionResult> CompileGraphIntent(
        [FromServices] IGraphIntentCompiler compiler,
        [FromServices] IntelligenceRateLimiter rateLimiter,
        [FromBody] GraphIntentRequest request,
        CancellationToken cancellationToken)
    {
        // A missing body or a blank or whitespace-only intent is rejected with 400 before the rate
        // limiter is called.
        if (request is null || string.IsNullOrWhiteSpace(request.Intent))
        {
            return BadRequest(new
            {
                error = "Intent is required."
            });
        }

        // The limiter is keyed by the user, this action's name, and the request scope mapped
        // through ToIntelligenceScope.
        if (!await rateLimiter.TryAcquireAsync(
            User,
            nameof(CompileGraphIntent),
            IntelligencePromptSafety.ToIntelligenceScope(request.Scope),
            cancellationToken))
        {
            // Refusal is returned as a problem-details response with status 429.
            return Problem(
                statusCode: StatusCodes.Status429TooManyRequests,
                title: "AI request rate limit exceeded.");
        }

        // The compiler's output goes back unchanged.
        var result = await compiler.CompileAsync(request, cancellationToken);

        return Ok(result);
    }

    /// <summary>
    /// Same steps as the graph intent, but with the scenario compiler's CompileAsync.
    /// </summary>
    [HttpPost("graph-copilot/scenario-intent")]
    public async Task<IActionResult> CompileScenarioIntent(
        [FromServices] IScenarioIntentCompiler compiler,
        [FromServices] IntelligenceRateLimiter rateLimiter,
        [FromBody] ScenarioIntentRequest request,
        CancellationToken cancellationToken)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.Intent))
            return this.BadRequest(new { error = "Intent is required." });

        if (!await rateLimiter.TryAcquireAsync(
            User,
            nameof(CompileScenarioIntent),
            IntelligencePromptSafety.ToIntelligenceScope(request.Scope),
            cancellationToken))
        {
            return Problem(
                statusCode: StatusCodes.Status429TooManyRequests,
                title: "AI request rate limit exceeded.");
        }

        var result = await compiler.CompileAsync(request, cancellationToken);

        return Ok(result);
    }

    /// <summary>
    /// Shares the request type and compiler with the scenario endpoint but calls CompilePlanAsync
    /// and takes its slot under its own action name.
    /// </summary>
    [HttpPost("graph-copilot/scenario-plan-intent")]
    public async Task<IActionResult> CompileScenarioPlanIntent(
        [FromServices] IScenarioIntentCompiler compiler,
        [FromServices] IntelligenceRateLimiter rateLimiter,
        [FromBody] ScenarioIntentRequest request,
        CancellationToken cancellationToken)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.Intent))
            return this.BadRequest(new { error = "Intent is required." });

        if (!await rateLimiter.TryAcquireAsync(
            User,
            nameof(CompileScenarioPlanIntent),
            IntelligencePromptSafety.ToIntelligenceScope(request.Scope),
            cancellationToken))
        {
            return Problem(
                statusCode: StatusCodes.Status429TooManyRequests,
                title: "AI request rate limit exceeded.");
        }

        var result = await compiler.CompilePlanAsync(request, cancellationToken);

        return Ok(result);
    }
}
