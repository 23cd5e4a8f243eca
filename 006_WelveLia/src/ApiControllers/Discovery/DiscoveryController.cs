/*
 * Exposes the discovery engine over HTTP: it starts runs for a business process or from a
 * completed ingestion job, reports a run's status, returns its results and marks a run cancelled.
 * Every action checks access through the business-process guard before touching the engine.
 * Starting, rerunning and cancelling need the Manager role; reading status and results needs
 * Reader. Run contexts come from the engine by id, while result steps and variants are read from
 * the database using a process-map id stored in the context. Engine exceptions map to HTTP codes:
 * ArgumentException becomes 400 and InvalidOperationException becomes 404.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Models.Discovery;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.Discovery;
using WelveLia.InputModels.Discovery;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Infrastructure.Features;
using WelveLia.Services.BusinessProcesses;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;
using WelveLia.UserAuth;
using WelveLia.ViewModels.Discovery;

namespace WelveLia.ApiControllers.Discovery;

/// <summary>
/// The route template takes its last segment from each ActionName, so a name such as
/// "status/{contextId}" yields the URL api/v0/discovery/status/{id}, with the id bound from the
/// route.
/// </summary>
[RequireFeature("process_mining_module")]
[ApiController]
[HandleBusinessProcessLicenseException]
[Route("api/v0/discovery/[action]")]
[Tags("Discovery Engine API")]
[Authorize]
[ActionAccessByPermission("ModuleProcessAnalyticsPrefixModuleActionsViewKey")]
[ProLicensedResource]
[CheckBlockedTokens]
public sealed class DiscoveryController : ControllerBase
{
    /// <summary>
    /// Source of run contexts; GetContext here is a lookup by id that returns null for unknown ids.
    /// </summary>
    private readonly DiscoveryEngine _engine;
    /// <summary>
    /// Read only in this controller: used to find ingestion jobs and to load the steps and variants
    /// a finished run produced.
    /// </summary>
    private readonly AiDbContext _dbContext;
    /// <summary>
    /// Decides per request whether the current user holds the needed role on a business process.
    /// </summary>
    private readonly IBusinessProcessAccessGuard _accessGuard;

    public DiscoveryController(
        DiscoveryEngine engine,
        AiDbContext dbContext,
        IBusinessProcessAccessGuard accessGuard)
    {
        _engine = engine;
        _dbContext = dbContext;
        _accessGuard = accessGuard;
    }

    [HttpPost]
    [ActionName("start")]
    [ProducesResponseType(typeof(DiscoveryStatusResponse), StatusCodes.Status201Created)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult> Start(
        [FromBody] StartDiscoveryRequest request,
        CancellationToken cancellationToken)
    {
        // The guard is given the request-abort token, while the engine call below uses the
        // action's cancellation token.
        var hasAccess = await _accessGuard.HasAccessAsync(
            User,
            request.BusinessProcessId,
            AccessRole.Manager,
            HttpContext.RequestAborted);

        if (!hasAccess)
        {
            return Forbid();
        }

        try
        {
            // The UserDto built from the request's claims supplies the id recorded as the
            // initiator, and the trigger source marks the run as started through this API.
            var context = await _engine.StartDiscoveryAsync(
                request.BusinessProcessId,
                new UserDto(User).Id,
                DiscoveryTriggerSource.Api,
                request.MapId,
                cancellationToken);

            // Responds 201 with a snapshot of the new context, taken right after the engine
            // returns, so clients can poll the status endpoint with its id.
            return StatusCode(StatusCodes.Status201Created, new DiscoveryStatusResponse(
                context.Id,
                context.Status.ToString(),
                context.LastCompletedSignal,
                context.Error,
                context.CreatedAt,
                context.CompletedAt));
        }
        catch (ArgumentException exc)
        {
            return BadRequest(new { error = exc.Message });
        }
        catch (InvalidOperationException exc)
        {
            return NotFound(new { error = exc.Message });
        }
    }

    [HttpPost]
    [ActionName("rerun-from-ingestion")]
    [ProducesResponseType(typeof(DiscoveryStatusResponse), StatusCodes.Status201Created)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status409Conflict)]
    public async Task<ActionResult> RerunFromIngestion(
        [FromQuery] Guid? ingestionJobId,
        CancellationToken cancellationToken)
    {
        // Filled either from the explicit id or from the latest completed job; both branches
        // return early when no job is found, so it is non-null afterwards.
        WelveLia.AI.Persistence.Entities.IngestionJob? job;

        if (ingestionJobId.HasValue)
        {
            job = await _dbContext.IngestionJobs
                .FindAsync([ingestionJobId.Value], cancellationToken);

            if (job is null)
            {
                // The explicit-id branch does not filter by status, so a job found here may still
                // be unfinished; the status check below handles that case.
                return NotFound($"Ingestion-job {ingestionJobId} не найдена");
            }
        }
        else
        {
            // Берём последний завершённый job.
            job = await _dbContext.IngestionJobs
                .Where(ingestionJob => ingestionJob.Status == WelveLia.AI.Persistence.Entities.IngestionStatus.Completed)
                .OrderByDescending(ingestionJob => ingestionJob.CompletedAt)
                .FirstOrDefaultAsync(cancellationToken);

            if (job is null)
            {
                return NotFound("Нет завершённых ingestion-job для перезапуска Discovery");
            }
        }

        // Only reachable with a non-Completed job when an explicit id was given, because the
        // fallback query selects Completed jobs only. Example: a job still in progress returns
        // 409.
        if (job.Status != WelveLia.AI.Persistence.Entities.IngestionStatus.Completed)
        {
            return Conflict($"Ingestion-job {job.Id} в статусе {job.Status} — перезапуск возможен только для Completed");
        }

        // The business process to check comes from the job itself, so access can only be checked
        // once the job has been loaded.
        bool hasAccess = await _accessGuard.HasAccessAsync(User, job.BusinessProcessId, AccessRole.Manager, HttpContext.RequestAborted);

        if (!hasAccess)
        {
            return Forbid();
        }

        try
        {
            // The job's process name is passed along with its id and business process, so the new
            // run is seeded from the ingested data rather than from a map.
            var context = await _engine.StartDiscoveryFromIngestionAsync(
                job.Id,
                job.BusinessProcessId,
                new UserDto(User).Id,
                DiscoveryTriggerSource.Api,
                job.ProcessName,
                cancellationToken);

            return StatusCode(StatusCodes.Status201Created, new DiscoveryStatusResponse(
                context.Id,
                context.Status.ToString(),
                context.LastCompletedSignal,
                context.Error,
                context.CreatedAt,
                context.CompletedAt));
        }
        catch (ArgumentException exc)
        {
            return BadRequest(new { error = exc.Message });
        }
        catch (InvalidOperationException exc)
        {
            return NotFound(new { error = exc.Message });
        }
    }

    [HttpGet]
    [ActionName("status/{contextId}")]
    [ProducesResponseType(typeof(DiscoveryStatusResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult> GetStatus([FromRoute] Guid contextId)
    {
        // The run is looked up before the access check, because the business process to check is
        // stored on the context.
        var context = _engine.GetContext(contextId);
        if (context is null)
        {
            return NotFound("Discovery контекст не найден");
        }

        bool hasAccess = await _accessGuard.HasAccessAsync(User, context.BusinessProcessId, AccessRole.Reader, HttpContext.RequestAborted);
        if (!hasAccess)
        {
            return Forbid();
        }

        // Status is sent as the enum's name string, matching the response shape of the start
        // endpoints.
        return Ok(new DiscoveryStatusResponse(
            context.Id,
            context.Status.ToString(),
            context.LastCompletedSignal,
            context.Error,
            context.CreatedAt,
            context.CompletedAt));
    }

    [HttpGet]
    [ActionName("results/{contextId}")]
    [ProducesResponseType(typeof(DiscoveryResultsResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status202Accepted)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult> GetResults(
        [FromRoute] Guid contextId,
        CancellationToken cancellationToken)
    {
        var context = _engine.GetContext(contextId);

        if (context is null)
        {
            return NotFound("Discovery контекст не найден");
        }

        bool hasAccess = await _accessGuard.HasAccessAsync(User, context.BusinessProcessId, AccessRole.Reader, HttpContext.RequestAborted);

        if (!hasAccess)
        {
            return Forbid();
        }

        // Pending and Running return 202 with no body, so clients poll until the run leaves
        // those states.
        if (context.Status is DiscoveryStatus.Pending or DiscoveryStatus.Running)
        {
            return StatusCode(StatusCodes.Status202Accepted);
        }

        // A failed run answers 200 with only the error text. Cancelled and Completed runs both go
        // on to the result lookup.
        if (context.Status == DiscoveryStatus.Failed)
        {
            return Ok(new { error = context.Error });
        }

        // The run stores its result map id under this context key. A missing key gives Guid.Empty,
        // which is treated as having no results.
        var pigMapId = context.GetValueOrDefault<Guid>("pig.processMapId");

        if (pigMapId == Guid.Empty)
        {
            return NotFound("PIG данные не найдены");
        }

        // Steps are sorted by StepOrder so the client gets them in process order. Variants are
        // sorted by CaseCount, highest first, so the most frequent path comes first.
        var steps = await _dbContext.PigProcessSteps
            .Where(step => step.ProcessMapId == pigMapId)
            .OrderBy(step => step.StepOrder)
            .ToListAsync(cancellationToken);

        var variants = await _dbContext.PigProcessVariants
            .Where(variant => variant.ProcessMapId == pigMapId)
            .OrderByDescending(variant => variant.CaseCount)
            .ToListAsync(cancellationToken);

        return Ok(new DiscoveryResultsResponse(
            pigMapId,
            steps.Select(step => new DiscoveryStepDto(
                step.Id,
                step.Name,
                step.StepOrder)).ToList(),
            variants.Select(variant => new DiscoveryVariantDto(
                variant.StepSequence,
                variant.CaseCount,
                variant.IsGoldenPath)).ToList(),
            steps
                .Where(step => step.LinkedMapNodeId.HasValue)
                .Select(step => new DiscoveryEntityLinkDto(
                    step.Id,
                    step.Name,
                    step.LinkedMapNodeId!.Value,
                    step.MatchConfidence.GetValueOrDefault()))
                .ToList()));
    }

    [HttpPost]
    [ActionName("cancel/{contextId}")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult> Cancel([FromRoute] Guid contextId)
    {
        var context = _engine.GetContext(contextId);
        if (context is null)
        {
            return NotFound("Discovery контекст не найден");
        }

        // Unlike the other actions, this check ignores the licence, so a Manager can still cancel
        // when the licence check would otherwise fail.
        bool hasAccess = await _accessGuard.HasAccessIgnoringLicenseAsync(
            User,
            context.BusinessProcessId,
            AccessRole.Manager,
            HttpContext.RequestAborted);

        if (!hasAccess)
        {
            return Forbid();
        }

        // Nothing checks the current status first, so any context, even a finished one, is
        // overwritten to Cancelled. The change is made only on the object GetContext returned; no
        // engine method is called here.
        context.Status = DiscoveryStatus.Cancelled;
        context.CompletedAt = DateTime.UtcNow;

        return Ok();
    }
}
