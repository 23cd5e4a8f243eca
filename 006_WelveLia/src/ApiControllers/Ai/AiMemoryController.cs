/*
 * Serves HTTP endpoints over three memory layers (organization, process and task). Each handler
 * forwards route, query and body values to the injected IHierarchicalMemoryStore. Reads answer 200
 * with the store's result, except that a missing process knowledge record gives 404. Writes answer
 * 204 with no body. Threshold overrides and insight feedback record who acted, using the
 * authenticated user's name or "unknown". The controller keeps no state besides the store
 * reference, so its endpoints need no particular call order.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.AI.Models.CorporateMemoryLearning;
using WelveLia.AI.Models.Memory.HierarchicalMemory;
using WelveLia.AI.Services.Memory;
using WelveLia.Infrastructure.Auth.ActionFilters;

namespace WelveLia.ApiControllers.Ai;

/// <summary>
/// Read/write endpoints for the hierarchical AI memory layers
/// (<see cref="IHierarchicalMemoryStore"/>).
///
/// The controller is intentionally thin: each handler delegates to the store and
/// shapes the response. Access requires the AI module view permission.
/// </summary>
[ApiController]
[Authorize]
[ActionAccessByPermission("ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsViewKey")]
[Route("api/v0/ai/memory")]
[Tags("AI Memory")]
public sealed class AiMemoryController : ControllerBase
{
    /// <summary>
    /// The one dependency, supplied by dependency injection and shared by every handler. Each
    /// handler's result depends entirely on what this store returns or throws.
    /// </summary>
    private readonly IHierarchicalMemoryStore _memoryStore;

    public AiMemoryController(IHierarchicalMemoryStore memoryStore)
    {
        _memoryStore = memoryStore;
    }

    // -------- Layer 1: Organization --------

    [HttpGet("organization")]
    public async Task<IActionResult> GetOrganization(CancellationToken ct)
    {
        OrganizationKnowledge knowledge = await _memoryStore.GetOrganizationAsync(ct);
        return Ok(knowledge);
    }

    /// <summary>
    /// PATCH rather than PUT: the update object goes to the store as is, and how absent fields are
    /// treated is decided there.
    /// </summary>
    [HttpPatch("organization")]
    public async Task<IActionResult> UpdateOrganization(
        [FromBody] OrganizationKnowledgeUpdate update,
        CancellationToken ct)
    {
        await _memoryStore.UpdateOrganizationAsync(update, ct);
        return NoContent();
    }

    // -------- Layer 2: Process --------

    [HttpGet("processes")]
    public async Task<IActionResult> GetProcessPortfolio(CancellationToken ct)
    {
        IReadOnlyList<ProcessKnowledgeSummary> portfolio = await _memoryStore.GetProcessPortfolioAsync(ct);
        return Ok(portfolio);
    }

    [HttpGet("processes/{processName}")]
    public async Task<IActionResult> GetProcessKnowledge(string processName, CancellationToken ct)
    {
        ProcessKnowledge knowledge = await _memoryStore.GetProcessKnowledgeAsync(processName, ct);
        // This is the only handler that checks for a null result. A store that returns null for an
        // unknown process name becomes a 404 here, not a 200 with an empty body.
        return knowledge is null ? NotFound() : Ok(knowledge);
    }

    [HttpPut("processes/{processName}/thresholds/{metricName}")]
    public async Task<IActionResult> OverrideThreshold(
        string processName,
        string metricName,
        [FromBody] ThresholdOverrideRequest request,
        CancellationToken ct)
    {
        // The override stores the caller's identity and the current UTC time next to the requested
        // bounds. The client supplies only the bounds and the reason, so it cannot set who made
        // the change or when.
        ThresholdOverride overrideValue = new(
            request.WarningBound,
            request.CriticalBound,
            request.Reason,
            User.Identity?.Name ?? "unknown",
            DateTime.UtcNow);

        await _memoryStore.OverrideThresholdAsync(processName, metricName, overrideValue, ct);
        return NoContent();
    }

    [HttpDelete("processes/{processName}/thresholds/{metricName}")]
    public async Task<IActionResult> ClearThresholdOverride(
        string processName,
        string metricName,
        CancellationToken ct)
    {
        await _memoryStore.ClearThresholdOverrideAsync(processName, metricName, ct);
        return NoContent();
    }

    // -------- Layer 3: Task --------

    [HttpGet("processes/{processName}/state")]
    public async Task<IActionResult> GetOperationalState(
        string processName,
        [FromQuery] int insightLimit = 10,
        CancellationToken ct = default)
    {
        // insightLimit defaults to 10 when the query string omits it, as in GET processes/X/state,
        // and goes to the store unchanged.
        OperationalState state = await _memoryStore.GetOperationalStateAsync(processName, insightLimit, ct);
        return Ok(state);
    }

    /// <summary>
    /// The guid route constraint means a non-GUID id never reaches this handler; routing rejects it
    /// first.
    /// </summary>
    [HttpPost("insights/{insightId:guid}/feedback")]
    public async Task<IActionResult> RecordFeedback(
        Guid insightId,
        [FromBody] FeedbackRequest request,
        CancellationToken ct)
    {
        // Same identity fallback as for threshold overrides, so an unnamed principal is recorded
        // as "unknown".
        var submittedBy = User.Identity?.Name ?? "unknown";
        await _memoryStore.RecordInsightFeedbackAsync(insightId, request.Feedback, submittedBy, request.Comment, ct);
        return NoContent();
    }

    [HttpDelete("insights/{insightId:guid}")]
    public async Task<IActionResult> DismissInsight(Guid insightId, CancellationToken ct)
    {
        await _memoryStore.DismissInsightAsync(insightId, ct);
        return NoContent();
    }

    [HttpGet("processes/{processName}/actions")]
    public async Task<IActionResult> GetActionLearning(
        string processName,
        [FromQuery] int actionLimit = 10,
        CancellationToken ct = default)
    {
        // actionLimit works like insightLimit: it defaults to 10 and is forwarded unchanged.
        ActionLearningState state = await _memoryStore.GetActionLearningAsync(processName, actionLimit, ct);
        return Ok(state);
    }

    [HttpPatch("actions/{outcomeId:guid}")]
    public async Task<IActionResult> UpdateActionOutcome(
        Guid outcomeId,
        [FromBody] ActionOutcomeUpdate update,
        CancellationToken ct)
    {
        await _memoryStore.UpdateActionOutcomeAsync(outcomeId, update, ct);
        return NoContent();
    }
}

// -------- Request DTOs --------

public sealed record FeedbackRequest(FeedbackType Feedback, string Comment);

/// <summary>
/// Both bounds are nullable, so a request may carry either, both or neither, and they go into
/// ThresholdOverride as given.
/// </summary>
public sealed record ThresholdOverrideRequest(double? WarningBound, double? CriticalBound, string Reason);
