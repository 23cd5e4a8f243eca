/*
 * Serves a read-only GET that reports how the event traces of a discovery run's business process
 * compare with that process's stored duration targets. It loads the run by id and checks Reader
 * access on its business process. It then reads the activity-duration and transition-duration
 * targets and builds case traces for the requested window. Each target is evaluated on its own
 * through the mining KPI evaluator. Results come back as two lists, activities and transitions,
 * each in the order its targets were read.
 */
using System.ComponentModel.DataAnnotations;
using Mapster;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Models.Discovery;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services;
using WelveLia.AI.Services.Discovery;
using WelveLia.AI.Services.Graph;
using WelveLia.AI.Services.Intelligence;
using WelveLia.Application;
using WelveLia.Application.Identity;
using WelveLia.Domain.Core;
using WelveLia.Infrastructure.Features;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Mining.Models;
using WelveLia.Shared;
using WelveLia.Shared.Enums;
using Swashbuckle.AspNetCore.Annotations;
using WelveLia.Mining.Services;
using WelveLia.Shared.Constants;

using MiningEventTrace    = WelveLia.Mining.Models.EventTrace;

namespace WelveLia.ApiControllers;

public partial class ProcessIntelligenceApiController : ControllerBase
{
    /// <summary>
    /// Evaluates the activity-duration and transition-duration KPI targets of the
    /// snapshot's business process against the event traces in the requested window.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> KpiTargetCompliance(
        Guid contextId,
        DateTime? from,
        DateTime? to,
        string? periodScope,
        CancellationToken cancellationToken)
    {
        // contextId is matched against the pipeline run id, so an unknown id gives 404 before any
        // access check is made.
        var run = await _aiDbContext.DiscoveryPipelineRuns
            .AsNoTracking()
            .FirstOrDefaultAsync(pipelineRun => pipelineRun.Id == contextId, cancellationToken);
        if (run == null)
        {
            return NotFound();
        }

        // Access is checked on the run's business process rather than on the run itself.
        if (!await _accessGuard.HasAccessAsync(User, run.BusinessProcessId, AccessRole.Reader, cancellationToken))
        {
            return Forbid();
        }

        // Rows with a null Activity are dropped in the query, so the activity passed on later is
        // never null even though it is typed as nullable.
        var activityTargets = await _aiDbContext.BusinessProcessKpiTargets
            .AsNoTracking()
            .Where(target => target.BusinessProcessId == run.BusinessProcessId
                             && target.Kind == "activity-duration"
                             && target.Activity != null)
            .Select(target => new { target.Activity, target.TargetValue })
            .ToListAsync(cancellationToken);

        // A transition target needs both endpoints; rows missing either one are left out.
        var transitionTargets = await _aiDbContext.BusinessProcessKpiTargets
            .AsNoTracking()
            .Where(target => target.BusinessProcessId == run.BusinessProcessId
                             && target.Kind == "transition-duration"
                             && target.Activity != null
                             && target.ToActivity != null)
            .Select(target => new { target.Activity, target.ToActivity, target.TargetValue })
            .ToListAsync(cancellationToken);

        // With no targets the event store is never queried, and the response still carries both
        // keys as empty arrays.
        if (activityTargets.Count == 0 && transitionTargets.Count == 0)
        {
            return Ok(new { activities = Array.Empty<object>(), transitions = Array.Empty<object>() });
        }

        // A missing lower bound falls back to the Unix epoch, and a missing upper bound to the
        // start of the next UTC day, so an open window reaches through today.
        IReadOnlyList<MiningEventTrace> traces = await WindowTraceBuilder.BuildAsync(
            _ocelEventStore,
            run.BusinessProcessId,
            from ?? DateTime.UnixEpoch,
            to ?? DateTime.UtcNow.Date.AddDays(1),
            "Case",
            5000000,
            ParsePeriodScope(periodScope),
            cancellationToken,
            true);

        // Each target gets its own evaluator call, so the trace performance analysis is run again
        // for every activity target.
        var activities = activityTargets
            .Select(target => EvaluateActivityTarget(target.Activity, target.TargetValue, traces))
            .ToList();
        var transitions = transitionTargets
            .Select(target => EvaluateTransitionTarget(target.Activity, target.ToActivity, target.TargetValue, traces))
            .ToList();

        return Ok(new { activities, transitions });
    }

    /// <summary>
    /// Wraps one target in a one-element list and returns its single outcome; an empty name is used
    /// if activity is null.
    /// </summary>
    private static WelveLia.Mining.Models.Kpi.KpiOutcome EvaluateActivityTarget(string? activity, double targetValue, IReadOnlyList<MiningEventTrace> traces) =>
        WelveLia.Mining.Algorithms.KpiEvaluator.Evaluate(
            [new(WelveLia.Mining.Models.Kpi.KpiTargetKind.ActivityDuration, activity ?? "", targetValue, activity)],
            traces, WelveLia.Mining.Algorithms.PerformanceAnalyzer.Analyze(traces)).Outcomes[0];

    /// <summary>
    /// Unlike activity targets, no performance analysis is passed here; the label joins both names
    /// with an arrow, for example "A → B".
    /// </summary>
    private static WelveLia.Mining.Models.Kpi.KpiOutcome EvaluateTransitionTarget(string? activity, string? toActivity, double targetValue, IReadOnlyList<MiningEventTrace> traces) =>
        WelveLia.Mining.Algorithms.KpiEvaluator.Evaluate(
            [new(WelveLia.Mining.Models.Kpi.KpiTargetKind.TransitionDuration, $"{activity} → {toActivity}", targetValue, activity, toActivity)],
            traces, null).Outcomes[0];
}
