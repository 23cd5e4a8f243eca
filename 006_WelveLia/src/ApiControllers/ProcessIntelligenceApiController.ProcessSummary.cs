/*
 * Builds a process summary for a discovery context. It looks first in the in-memory discovery
 * context store and falls back to a saved pipeline run in the AI database. Both paths check Reader
 * access on the owning business process before building the DTO, and a miss in both sources gives
 * 404. The in-memory path reads mining results from keyed context entries. The database path only
 * deserializes the enriched graph JSON and reports zero cases and no fitness.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WelveLia.AI.Services.Discovery;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.Intelligence;
using WelveLia.AI.Services.Intelligence;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Infrastructure.Features;
using WelveLia.Mining.Models;
using WelveLia.Shared.Enums;
using WelveLia.UserAuth;
using System.Text.Json;

namespace WelveLia.ApiControllers;

public partial class ProcessIntelligenceApiController : ControllerBase
{
    /// <summary>
    /// Gets process summary (stats, activities, connections) for a discovery context.
    /// </summary>
    /// <param name="contextId">Discovery context ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <response code="200">Process summary. Field <c>fitness</c> is nullable: <c>null</c> when no fitness has been computed.</response>
    /// <response code="403">User does not have Read access to the process.</response>
    /// <response code="404">Context not found.</response>
    [HttpGet("{contextId:guid}")]
    [Produces(typeof(ProcessSummaryDto))]
    public async Task<IActionResult> GetProcessSummary(Guid contextId, CancellationToken cancellationToken)
    {
        // In-memory context first
        var context = _discoveryContextStore.Get(contextId);
        // Access is checked only after a context is found, so an id missing from memory falls
        // through to the database lookup instead of failing here.
        if (context is not null)
        {
            var hasAccessMem = await _accessGuard.HasAccessAsync(User, context.BusinessProcessId, AccessRole.Reader, cancellationToken);
            if (!hasAccessMem)
                return Forbid();

            var tracesMem = context.Get<IReadOnlyList<EventTrace>>("mining.traces");
            // The trace count comes from the loaded trace list. If "mining.traces" is absent, the
            // stored "mining.traceCount" entry is used instead.
            var traceCountMem = tracesMem?.Count ?? context.GetValueOrDefault<int>("mining.traceCount");
            var dfgMem = context.Get<DirectlyFollowsGraph>("mining.dfg");
            // Fitness stays null unless the key exists, so a stored 0.0 is reported as 0.0 and is
            // kept apart from "never computed".
            var fitnessMem = context.Has("mining.fitness") ? context.GetValueOrDefault<double>("mining.fitness") : (double?)null;

            return Ok(new ProcessSummaryDto
            {
                ProcessName = context.ProcessName ?? "Процесс",
                DiscoveryContextId = context.Id,
                TotalCases = traceCountMem,
                TotalActivities = dfgMem?.Nodes.Count ?? 0,
                Fitness = fitnessMem,
                LastSyncAt = context.CompletedAt ?? context.CreatedAt
            });
        }

        // DB fallback: look for a saved pipeline run
        var pipelineRun = await _aiDbContext.DiscoveryPipelineRuns
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == contextId, cancellationToken);

        // The id matched neither an in-memory context nor a saved run, so 404 is returned before
        // any access check.
        if (pipelineRun is null)
            return NotFound();

        var hasAccess = await _accessGuard.HasAccessAsync(User, pipelineRun.BusinessProcessId, AccessRole.Reader, cancellationToken);
        if (!hasAccess)
            return Forbid();

        // A run without enriched graph JSON yields a null graph, which makes TotalActivities 0.
        var dfg = pipelineRun.EnrichedDfgJson is not null
            ? JsonSerializer.Deserialize<DirectlyFollowsGraph>(pipelineRun.EnrichedDfgJson)
            : null;

        // On this path TotalCases is always 0 and Fitness always null. LastSyncAt uses StartedAt
        // when the run has no CompletedAt.
        return Ok(new ProcessSummaryDto
        {
            ProcessName = pipelineRun.ProcessName ?? "Процесс",
            DiscoveryContextId = pipelineRun.Id,
            TotalCases = 0,
            TotalActivities = dfg?.Nodes.Count ?? 0,
            Fitness = null,
            LastSyncAt = pipelineRun.CompletedAt ?? pipelineRun.StartedAt
        });
    }
}

/// <summary>
/// ContextId is optional and defaults to null when the caller omits it.
/// </summary>
public record ExplainRequest(
    string ElementType,
    string ElementId,
    Guid? ContextId = null);

public sealed record WhatIfRequest(
    IReadOnlyList<WhatIfInterventionInput> Interventions);

public sealed record WhatIfInterventionInput(
    string Type,
    string Activity,
    double Value);
