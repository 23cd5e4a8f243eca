/*
 * Serves process-intelligence HTTP endpoints that read pipeline runs, discovery contexts and event
 * stores, and reshape their results into anonymous JSON objects. Most actions first find the
 * business process behind the request and ask the access guard for a Reader or Editor role before
 * doing any work, returning 404 or 403 early. The replay actions instead pass the user to the
 * replay service and turn its textual Reason into a status code. Filter query strings are parsed
 * by shared helpers into sets, an attribute chain and a period mode, then handed to the window,
 * variant or replay services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Services.Intelligence;
using WelveLia.AI.Services.Intelligence.Scenario;
using WelveLia.ApiControllers.Intelligence.Dto;
using WelveLia.Common.Extensions;
using WelveLia.Mining.Models;
using WelveLia.Mining.Models.Backtest;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;

namespace WelveLia.ApiControllers;

public partial class ProcessIntelligenceApiController : ControllerBase
{
    /// <summary>
    /// Flattens a ScenarioResult into the response shape. A null warnings list becomes an empty
    /// array, so clients always get a list. Each graph-diff edge gets the id Source + "-&gt;" +
    /// Target, so an edge from "Approve" to "Pay" becomes "Approve-&gt;Pay". The summary counts
    /// only added nodes, added edges and removed edges, and other statuses are left out of it.
    /// </summary>
    private static object ProjectScenarioResponse(
        ScenarioResult result,
        IReadOnlyList<string>? warnings = null,
        string? scenarioId = null) => new
    {
        narration = result.Narration,
        affectedCaseCount = result.AffectedCaseCount,
        baselineCaseCount = result.BaselineCaseCount,
        scenarioId,
        warnings = warnings ?? Array.Empty<string>(),
        waterfall = result.Waterfall.Select(item => new
        {
            label = item.Label,
            deltaHours = item.DeltaHours,
            isAssumption = item.IsAssumption,
        }),
        mechanics = new
        {
            leadTimeMedianDeltaHours = result.Mechanics.LeadTimeMedianDeltaHours,
            leadTimeDeltaBand = new
            {
                p10 = result.Mechanics.LeadTimeDeltaBand.P10,
                p50 = result.Mechanics.LeadTimeDeltaBand.P50,
                p90 = result.Mechanics.LeadTimeDeltaBand.P90,
            },
            slaBreachDelta = result.Mechanics.SlaBreachDelta,
            baseline = ProjectWhatIfMetrics(result.Mechanics.Baseline),
            projected = ProjectWhatIfMetrics(result.Mechanics.Projected),
        },
        behavior = new
        {
            isAssumption = result.Behavior.IsAssumption,
            reworkReturnRateBaseline = result.Behavior.ReworkReturnRateBaseline,
            reworkReturnRateScenario = result.Behavior.ReworkReturnRateScenario,
            note = result.Behavior.Note,
        },
        reliability = new
        {
            sufficient = result.Reliability.Sufficient,
            stable = result.Reliability.Stable,
            leadMedianBeforeHours = result.Reliability.LeadMedianBeforeHours,
            leadMedianAfterHours = result.Reliability.LeadMedianAfterHours,
            driftPercent = result.Reliability.DriftPercent,
            note = result.Reliability.Note,
        },
        evidence = result.Evidence.Select(item => new
        {
            label = item.Label,
            value = item.Value,
        }),
        graphDiff = new
        {
            nodes = result.GraphDiff.Nodes.Select(node => new
            {
                id = node.ActivityName,
                diffStatus = DiffStatusToKebabCase(node.Status),
                frequencyBaseline = node.BaselineFrequency,
                frequencyScenario = node.CandidateFrequency,
            }),
            edges = result.GraphDiff.Edges.Select(edge => new
            {
                id = edge.Source + "->" + edge.Target,
                source = edge.Source,
                target = edge.Target,
                diffStatus = DiffStatusToKebabCase(edge.Status),
                frequencyBaseline = edge.BaselineFrequency,
                frequencyScenario = edge.CandidateFrequency,
            }),
            summary = new
            {
                addedNodes = result.GraphDiff.Nodes.Count(node => node.Status == DfgDiffStatus.Added),
                addedEdges = result.GraphDiff.Edges.Count(edge => edge.Status == DfgDiffStatus.Added),
                removedEdges = result.GraphDiff.Edges.Count(edge => edge.Status == DfgDiffStatus.Removed),
            },
        },
    };

    /// <summary>
    /// Reads a backtest report stored as JSON on the pipeline run, so nothing is recomputed here;
    /// contextId is the run's Id.
    /// </summary>
    [HttpGet]
    [ActionName("predictive/backtest")]
    public async Task<IActionResult> GetPredictiveBacktest(
        [FromQuery] Guid contextId,
        CancellationToken cancellationToken)
    {
        // AsNoTracking is enough because the run is only read, never saved.
        var pipelineRun = await _aiDbContext.DiscoveryPipelineRuns
            .AsNoTracking()
            .FirstOrDefaultAsync(pipelineRun => pipelineRun.Id == contextId, cancellationToken);
        if (pipelineRun is null)
        {
            return NotFound();
        }

        // Access is checked against the run's business process, so the run must be loaded before
        // the guard can be asked.
        var hasAccess = await _accessGuard.HasAccessAsync(User, pipelineRun.BusinessProcessId, AccessRole.Reader, cancellationToken);
        if (!hasAccess)
        {
            return Forbid();
        }

        // A run with no stored report gives 204 rather than 404, which separates "run exists, no
        // backtest" from "no such run".
        var reportJson = pipelineRun.BacktestReportJson;
        if (reportJson is null)
        {
            return NoContent();
        }

        // Malformed JSON makes JsonSerializer throw, so the exception leaves the action. A JSON
        // null, or a report with zero models, also gives 204.
        var report = JsonSerializer.Deserialize<BacktestReport>(reportJson);
        if (report is null || report.Models.Count == 0)
        {
            return NoContent();
        }

        return Ok(ProjectBacktestResponse(report));
    }

    /// <summary>
    /// Projects each model's remaining-time error metrics as they are. The SLA-breach block is
    /// emitted as null when the model has none, and the cast to object? lets both branches of the
    /// conditional share one type.
    /// </summary>
    private static object ProjectBacktestResponse(BacktestReport report) => new
    {
        trainCases = report.TrainCases,
        testCases = report.TestCases,
        evaluatedPoints = report.EvaluatedPoints,
        slaHours = report.SlaHours,
        models = report.Models.Select(model => new
        {
            modelName = model.ModelName,
            remaining = new
            {
                mae = model.Remaining.Mae,
                rmse = model.Remaining.Rmse,
                medianAbsoluteError = model.Remaining.MedianAbsoluteError,
                count = model.Remaining.Count,
            },
            slaBreach = model.SlaBreach is null
                ? (object?)null
                : new
                {
                    auc = model.SlaBreach.Auc,
                    accuracy = model.SlaBreach.Accuracy,
                    precision = model.SlaBreach.Precision,
                    recall = model.SlaBreach.Recall,
                    f1 = model.SlaBreach.F1,
                    count = model.SlaBreach.Count,
                    positives = model.SlaBreach.Positives,
                },
        }),
    };

    /// <summary>
    /// Multi-perspective — список object-types, которые
    /// встречались в событиях процесса, с числом экземпляров.
    /// </summary>
    [HttpGet]
    [ActionName("ocpm/object-types")]
    public async Task<IActionResult> GetOcpmObjectTypes(
        [FromQuery] Guid businessProcessId,
        CancellationToken cancellationToken)
    {
        // Only the access guard stands before the store call; no process lookup is done here.
        var hasAccess = await _accessGuard.HasAccessAsync(User, businessProcessId, AccessRole.Reader, cancellationToken);
        if (!hasAccess)
        {
            return Forbid();
        }

        var counts = await _ocelEventStore.GetObjectCountsByTypeAsync(businessProcessId, cancellationToken);
        // Sorts object types by instance count, largest first; OrderByDescending is stable, so
        // ties keep the store's order.
        var ordered = counts
            .OrderByDescending(pair => pair.Value)
            .Select(pair => new { objectType = pair.Key, instanceCount = pair.Value });
        return Ok(ordered);
    }

    [HttpGet]
    [ActionName("ocpm/perspective")]
    public async Task<IActionResult> GetOcpmPerspective(
        [FromQuery] Guid businessProcessId,
        [FromQuery] string objectType,
        [FromQuery] DateTime? from = null,
        [FromQuery] DateTime? to = null,
        [FromQuery] string? incAct = null,
        [FromQuery] string? excAct = null,
        [FromQuery] string? incVar = null,
        [FromQuery] string? excVar = null,
        [FromQuery] string? incCase = null,
        [FromQuery] string? excCase = null,
        [FromQuery] string? attrFilters = null,
        [FromQuery] string? periodScope = null,
        CancellationToken cancellationToken = default)
    {
        // The required-parameter check runs before the access check, so a blank objectType returns
        // 400 even to a caller without access.
        if (string.IsNullOrWhiteSpace(objectType))
        {
            return BadRequest(new { error = "objectType обязателен" });
        }

        var hasAccess = await _accessGuard.HasAccessAsync(User, businessProcessId, AccessRole.Reader, cancellationToken);
        if (!hasAccess)
        {
            return Forbid();
        }

        // The layout model is fetched before the graph is built and is passed to
        // ProjectDfgResponse along with the graph.
        var layoutModel = await TryGetLayoutModelAsync(businessProcessId, objectType, cancellationToken);

        var includedActivities = ParseActivitySet(incAct);
        var excludedActivities = ParseActivitySet(excAct);
        var includedVariants = ParseActivitySet(incVar);
        var excludedVariants = ParseActivitySet(excVar);
        var includedCases = ParseActivitySet(incCase);
        var excludedCases = ParseActivitySet(excCase);
        var attributeChain = ParseAttributeChain(attrFilters);
        // True when any parsed filter is non-null. It only picks the wording of the full-span 404
        // message, telling "filtered to nothing" apart from "type absent".
        var statusFilterActive = includedActivities is not null || excludedActivities is not null
            || includedVariants is not null || excludedVariants is not null
            || includedCases is not null || excludedCases is not null || attributeChain is not null;

        WindowGraphResult graphResult;
        // A window is used only when both bounds are given. If just one of from or to is sent, it
        // is ignored and the full-span path runs.
        if (from.HasValue && to.HasValue)
        {
            // maxEvents caps the window build at five million events. The same cap is passed by
            // the variant actions below.
            graphResult = await _dfgWindowService.BuildEnrichedAsync(
                businessProcessId,
                from.Value,
                to.Value,
                objectType,
                maxEvents: 5_000_000,
                cancellationToken,
                includeActivities: includedActivities,
                excludeActivities: excludedActivities,
                mode: ParsePeriodScope(periodScope),
                attributeChain: attributeChain,
                includeVariants: includedVariants,
                excludeVariants: excludedVariants,
                includeCases: includedCases,
                excludeCases: excludedCases);
            // An empty node list in the window is reported as 404 and not as an empty graph.
            if (graphResult.Graph.Nodes.Count == 0)
            {
                return NotFound(new { error = $"Нет событий типа '{objectType}' за выбранный период" });
            }
        }
        else
        {
            // Без окна — отдаём полный span журнала по этому объекту.
            graphResult = await BuildFullSpanAsync(businessProcessId, objectType,
                includedActivities, excludedActivities, cancellationToken,
                attributeChain, includedVariants, excludedVariants, includedCases, excludedCases);
            // The full-span path checks node count the same way, but its message depends on
            // statusFilterActive.
            if (graphResult.Graph.Nodes.Count == 0)
            {
                return NotFound(new
                {
                    error = statusFilterActive
                        ? $"Нет событий типа '{objectType}' под фильтром статусов"
                        : $"Тип объекта '{objectType}' не найден в журнале процесса",
                });
            }
        }

        return Ok(ProjectDfgResponse(graphResult, layoutModel));
    }

    /// <summary>
    /// Frontend POST, который дёргает auto-BPMN-from-lens для одного object-type.
    /// Тонкая обёртка над <see cref="WelveLia.Infrastructure.Ai.Services.IAutoBpmnFromLensService"/>:
    /// никакой бизнес-логики, только роутинг параметров и HTTP-статусы.
    /// </summary>
    [HttpPost]
    [ActionName("ocpm/generate-intent-map")]
    public async Task<IActionResult> GenerateIntentMap(
        [FromBody] GenerateIntentMapRequest request,
        CancellationToken cancellationToken)
    {
        // Write/admin permission (не read); без Editor-роли 403.
        var hasAccess = await _accessGuard.HasAccessAsync(
            User, request.BusinessProcessId, AccessRole.Editor, cancellationToken);
        // Editor role is required because generation writes, unlike the Reader checks elsewhere.
        if (!hasAccess)
        {
            return Forbid();
        }

        // A missing NoiseThreshold defaults to 0.2. The user is passed twice, once as a UserDto
        // and once as a short user DTO.
        var result = await _autoBpmnService.GenerateAsync(
            request.BusinessProcessId,
            request.ObjectType,
            request.NoiseThreshold ?? 0.2,
            new UserDto(User),
            User.ToShortUserDto(),
            cancellationToken);

        // A failed result is still sent in full with 422, so the client gets its diagnostics
        // instead of a bare error.
        if (!result.Ok)
        {
            // 422 сохраняет diagnostics в payload.
            return UnprocessableEntity(result);
        }

        return Ok(result);
    }

    [HttpGet]
    [ActionName("dfg/cycles")]
    public async Task<IActionResult> GetCycles([FromQuery] Guid contextId, CancellationToken cancellationToken)
    {
        // Cycles come from a discovery context, not a pipeline run, and a context missing from the
        // store gives 404.
        var context = _discoveryContextStore.Get(contextId);
        if (context is null)
        {
            return NotFound();
        }

        var hasAccess = await _accessGuard.HasAccessAsync(User, context.BusinessProcessId, AccessRole.Reader, cancellationToken);
        if (!hasAccess)
        {
            return Forbid();
        }

        // Enrich must run before the read below. The cycles are looked up in the context under
        // "mining.dfg.cycles", and a missing entry gives an empty list.
        _dfgEnrichmentService.Enrich(context);

        var cycles = context.Get<IReadOnlyList<Cycle>>("mining.dfg.cycles")
            ?? Array.Empty<Cycle>();
        // AvgExtraDuration is sent as total seconds, so 1.5 minutes becomes 90. Kind is converted
        // to kebab case.
        var response = cycles.Select(cycle => new CycleResponse(
            cycle.Id,
            CycleKindToKebabCase(cycle.Kind),
            cycle.NodeIds,
            cycle.CaseCoveragePercent,
            cycle.AvgExtraDuration.TotalSeconds,
            cycle.BaselineMissing)).ToList();
        return Ok(response);
    }

    [HttpGet]
    [ActionName("variants")]
    public async Task<IActionResult> GetVariants(
        [FromQuery] Guid contextId,
        [FromQuery] DateTime? from,
        [FromQuery] DateTime? to,
        [FromQuery] bool completeOnly = false,
        [FromQuery] string? scenarioId = null,
        [FromQuery] string? periodScope = null,
        [FromQuery] int? limit = null,
        [FromServices] IScenarioProjectionStore? projectionStore = null,
        CancellationToken cancellationToken = default)
    {
        var run = await _aiDbContext.DiscoveryPipelineRuns
            .AsNoTracking()
            .FirstOrDefaultAsync(pipelineRun => pipelineRun.Id == contextId, cancellationToken);
        if (run is null)
        {
            return NotFound();
        }

        var hasAccess = await _accessGuard.HasAccessAsync(User, run.BusinessProcessId, AccessRole.Reader, cancellationToken);
        if (!hasAccess)
        {
            return Forbid();
        }

        // A scenarioId switches to projected traces and ignores from, to, completeOnly and
        // periodScope.
        if (!string.IsNullOrEmpty(scenarioId))
        {
            // TryResolveProjection returns a ready error result when the projection cannot be
            // resolved. When it returns null, projectedTraces is treated as set, hence the
            // null-forgiving operator.
            var notFound = TryResolveProjection(projectionStore, scenarioId, out var projectedTraces);
            if (notFound is not null)
            {
                return notFound;
            }

            // The label string encodes the scenario and the limit, with a null limit written as 0.
            // For scenarioId "s1" and no limit it is "variants-scenario:s1:top0".
            var projectedResult = await _variantNarrativeService.NarrateFromTracesAsync(
                projectedTraces!, $"variants-scenario:{scenarioId}:top{limit ?? 0}", cancellationToken, limit);
            return Ok(projectedResult);
        }

        // Missing bounds fall back to the FullSpanWindow edges. The period mode is resolved from
        // the raw nullable values, not from these defaults.
        var windowFrom = from ?? FullSpanWindow.FromUtc;
        var windowTo = to ?? FullSpanWindow.ToUtc();
        var mode = ResolvePeriodMode(from, to, periodScope);

        if (completeOnly)
        {
            // Truncated case IDs come from the run's completeness report and are excluded, so only
            // complete cases form variants. Traces are built for the "Case" object type.
            var completeTruncated = ParseTruncatedCaseIds(run.CompletenessReportJson);
            var completeTraces = await _dfgWindowService.BuildFilteredTracesAsync(
                run.BusinessProcessId, windowFrom, windowTo, objectType: "Case", 5_000_000, cancellationToken,
                excludeCaseIds: completeTruncated, mode: mode);
            // The label string embeds the process, both bounds in round-trip "O" format, the scope
            // and the limit, so different windows or limits yield different strings.
            var completeMetric = $"variants-complete:{run.BusinessProcessId}:{windowFrom:O}:{windowTo:O}:scope{mode}:top{limit ?? 0}";
            var completeOnlyResult = await _variantNarrativeService.NarrateFromTracesAsync(
                completeTraces, completeMetric, cancellationToken, limit);
            return Ok(completeOnlyResult);
        }

        // Without completeOnly the narrative service builds traces from the window itself, with
        // the same event cap and limit.
        var result = await _variantNarrativeService.NarrateWindowAsync(
            run.BusinessProcessId, windowFrom, windowTo, 5_000_000, cancellationToken, mode, limit);
        return Ok(result);
    }

    [HttpPost]
    [ActionName("dfg/replay/start")]
    public async Task<IActionResult> StartReplay(
        [FromBody] ReplayStartRequest request,
        CancellationToken cancellationToken)
    {
        // This action does no access check of its own. The replay service receives the user and
        // reports a denial through Reason.
        var result = await _dfgReplayService.StartAsync(
            request.ContextId, request.From, request.To, request.MaxTokens, User, cancellationToken);
        // Acceptance returns 202 with no body, because start only begins a replay.
        if (result.Accepted)
        {
            return Accepted();
        }

        // Known reasons map to 403, 429 and 404. Any other reason, including null, gives 500, and
        // a null reason is sent as "unknown".
        return result.Reason switch
        {
            "access-denied" => Forbid(),
            "rate-limit" => StatusCode(StatusCodes.Status429TooManyRequests, new { reason = result.Reason }),
            "not-found" => NotFound(new { reason = result.Reason }),
            _ => StatusCode(StatusCodes.Status500InternalServerError, new { reason = result.Reason ?? "unknown" }),
        };
    }

    /// <summary>
    /// Схлопывает start+drain в один GET: сервис replay сам строит payload'ы
    /// и отдаёт готовые тики.
    /// </summary>
    [HttpGet]
    [ActionName("dfg/replay-schedule")]
    public async Task<IActionResult> GetReplaySchedule(
        [FromQuery] Guid contextId,
        [FromQuery] DateTime? from,
        [FromQuery] DateTime? to,
        [FromQuery] string? incAct = null,
        [FromQuery] string? excAct = null,
        [FromQuery] string? incVar = null,
        [FromQuery] string? excVar = null,
        [FromQuery] string? incCase = null,
        [FromQuery] string? excCase = null,
        [FromQuery] string? attrFilters = null,
        [FromQuery] string? periodScope = null,
        [FromQuery] bool completeOnly = false,
        [FromQuery] int maxTokens = 1000,
        CancellationToken cancellationToken = default)
    {
        // Missing bounds widen to the Unix epoch and the end of the year 2999, in UTC, so every
        // event falls inside.
        var fromUtc = from ?? DateTime.UnixEpoch;
        var toUtc = to ?? new DateTime(2999, 12, 31, 0, 0, 0, DateTimeKind.Utc);
        // maxTokens is forced into 1..5000, so 0 becomes 1 and 10000 becomes 5000.
        var boundedMaxTokens = Math.Clamp(maxTokens, 1, 5_000);
        // A blank periodScope gives EntireCase directly, without calling ParsePeriodScope.
        var periodMode = string.IsNullOrWhiteSpace(periodScope)
            ? PeriodScopeMode.EntireCase
            : ParsePeriodScope(periodScope);

        IReadOnlySet<string>? excludeCaseIds = null;
        // With completeOnly, truncated cases are excluded as in GetVariants. If the run is not
        // found, nothing is excluded and the request goes on.
        if (completeOnly)
        {
            var run = await _aiDbContext.DiscoveryPipelineRuns
                .AsNoTracking()
                .FirstOrDefaultAsync(pipelineRun => pipelineRun.Id == contextId, cancellationToken);
            if (run is not null)
            {
                excludeCaseIds = ParseTruncatedCaseIds(run.CompletenessReportJson);
            }
        }

        // ReplayFilterScope takes its arguments by position, so this order of activity, attribute,
        // period, exclusion, variant and case filters must match its constructor.
        var filterScope = new ReplayFilterScope(
            ParseActivitySet(incAct),
            ParseActivitySet(excAct),
            ParseAttributeChain(attrFilters),
            periodMode,
            excludeCaseIds,
            ParseActivitySet(incVar),
            ParseActivitySet(excVar),
            ParseActivitySet(incCase),
            ParseActivitySet(excCase));

        // Collection returns ready ticks in one response instead of a start and a later drain.
        var result = await _dfgReplayService.CollectAsync(
            contextId, fromUtc, toUtc, boundedMaxTokens, filterScope, User, cancellationToken);
        if (result.Accepted)
        {
            // On acceptance Ticks is taken as non-null and wrapped as { ticks }.
            return Ok(new { ticks = result.Ticks! });
        }

        return result.Reason switch
        {
            "access-denied" => Forbid(),
            "rate-limit" => StatusCode(StatusCodes.Status429TooManyRequests, new { reason = result.Reason }),
            "not-found" => NotFound(new { reason = result.Reason }),
            _ => StatusCode(StatusCodes.Status500InternalServerError, new { reason = result.Reason ?? "unknown" }),
        };
    }

    /// <summary>
    /// Дрилл в карточку одного дела; доступ проверяет сервис replay.
    /// </summary>
    [HttpGet]
    [ActionName("dfg/case")]
    public async Task<IActionResult> GetCaseDetail(
        [FromQuery] Guid contextId,
        [FromQuery] string caseId,
        CancellationToken cancellationToken = default)
    {
        // Access is checked by the replay service, which is why there is no guard call here.
        var result = await _dfgReplayService.GetCaseDetailAsync(contextId, caseId, User, cancellationToken);
        if (result.Accepted)
        {
            return Ok(result.Detail);
        }

        // This action maps only access-denied and not-found, so any other reason, rate-limit
        // included, gives 500.
        return result.Reason switch
        {
            "access-denied" => Forbid(),
            "not-found" => NotFound(new { reason = result.Reason }),
            _ => StatusCode(StatusCodes.Status500InternalServerError, new { reason = result.Reason ?? "unknown" }),
        };
    }
}
