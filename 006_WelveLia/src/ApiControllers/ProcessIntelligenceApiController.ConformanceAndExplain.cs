/*
 * Serves HTTP endpoints for process-intelligence features: case search, conformance runs,
 * narration prefill, element explanation and storytelling, model quality, snapshot comparison and
 * a chat-model explanation of one element. Some actions first find the owning business process,
 * through a discovery pipeline run or snapshots, and check Reader access with _accessGuard before
 * calling a service. Others pass the caller's User into a service that decides access itself.
 * Where that service returns a reason string, the action maps it to a status code. The file also
 * holds a per-request layout lookup, enum-to-kebab-case mappers and request records.
 */
using System.IdentityModel.Tokens.Jwt;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.AI;
using WelveLia.AI;
using WelveLia.AI.Models.Comparison;
using WelveLia.AI.Models.Discovery;
using WelveLia.AI.Models.Intelligence;
using WelveLia.AI.Models.Narration;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.Comparison;
using WelveLia.AI.Services.Discovery;
using WelveLia.AI.Services.Intelligence;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Infrastructure.Features;
using WelveLia.Services.BusinessProcesses;
using WelveLia.Shared.Enums;
using Microsoft.AspNetCore.Identity;
using WelveLia.ApiControllers.Intelligence.Dto;
using WelveLia.Mining.Models;
using WelveLia.Mining.Models.StableLayout;

namespace WelveLia.ApiControllers;

public partial class ProcessIntelligenceApiController : ControllerBase
{
    /// <summary>
    /// Built once and shared as a static; Web defaults mean camelCase property names and
    /// case-insensitive property matching.
    /// </summary>
    private static readonly JsonSerializerOptions AttrChainJsonOptions = new(JsonSerializerDefaults.Web);

    private static readonly TimeSpan WhatIfLoadTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Lookup собираются ОДИН раз на запрос: rank-словарь, per-level order-dictionary
    /// и HashSet'ы backbone-узлов/рёбер.
    /// </summary>
    private sealed class StableLayoutLookup
    {
        /// <summary>
        /// When null, every lookup below answers null or false.
        /// </summary>
        private readonly GlobalLayoutModel? _layout;
        /// <summary>
        /// Activity to its zero-based position inside its own rank level.
        /// </summary>
        private readonly Dictionary<string, int> _orderIndexByActivity = new();
        private readonly HashSet<string> _backboneNodes = new(StringComparer.Ordinal);
        /// <summary>
        /// Directed pairs of consecutive backbone activities; (A,B) does not imply (B,A).
        /// </summary>
        private readonly HashSet<(string Source, string Target)> _backboneEdges = new();

        /// <summary>
        /// Private so instances are made through From.
        /// </summary>
        private StableLayoutLookup(GlobalLayoutModel? layout)
        {
            _layout = layout;
            // A null layout leaves the dictionary and sets empty.
            if (layout is null)
            {
                return;
            }

            // Example: RankOrders [["A"],["B","C"]] gives A→0, B→0, C→1; if an activity appears in
            // more than one level, TryAdd keeps the first position found.
            foreach (IReadOnlyList<string> level in layout.RankOrders)
            {
                for (var index = 0; index < level.Count; index++)
                {
                    _orderIndexByActivity.TryAdd(level[index], index);
                }
            }

            _backboneNodes.UnionWith(layout.BackboneActivities);
            // Stopping at Count-1 pairs each activity with the next, so backbone [A,B,C] yields
            // (A,B) and (B,C). A backbone of zero or one activity yields no edges.
            for (var index = 0; index < layout.BackboneActivities.Count - 1; index++)
            {
                _backboneEdges.Add((layout.BackboneActivities[index], layout.BackboneActivities[index + 1]));
            }
        }

        public static StableLayoutLookup From(GlobalLayoutModel? layout) => new(layout);

        /// <summary>
        /// Rank comes from the layout's own RankByActivity map, not from RankOrders, and is null
        /// for an unknown activity.
        /// </summary>
        public int? RankOf(string activity) =>
            _layout is not null && _layout.RankByActivity.TryGetValue(activity, out var rank) ? rank : null;

        public int? OrderOf(string activity) =>
            _orderIndexByActivity.TryGetValue(activity, out var order) ? order : null;

        public bool IsBackboneNode(string activity) => _backboneNodes.Contains(activity);

        public bool IsBackboneEdge(string source, string target) =>
            _backboneEdges.Contains((source, target));
    }

    private sealed record AttrChainDto(string Combinator, List<AttrFilterDto> Filters);

    private sealed record AttrFilterDto(string Key, string Op, List<string> Values, string Scope);

    public sealed record ProcessReviewExportRequest(string TipTapJson);

    public sealed partial record ScopedExplainRequest(Guid ContextId, GraphSnapshot Graph, string ElementType, string ElementId);

    [HttpGet]
    [ActionName("dfg/cases/search")]
    public async Task<IActionResult> SearchCases(
        [FromQuery] Guid contextId,
        [FromQuery] string query,
        [FromQuery] int limit = 20,
        [FromQuery] int offset = 0,
        CancellationToken cancellationToken = default)
    {
        // A null query is sent as an empty string. Access is decided inside the service using
        // User, and limit and offset are forwarded without checks here.
        var result = await _dfgReplayService.SearchCasesAsync(contextId, query ?? string.Empty, limit, offset, User, cancellationToken);
        if (result.Accepted)
        {
            return Ok(new { caseIds = result.CaseIds });
        }

        // Reasons other than the two listed, including null, become 500 with "unknown" as the
        // reason.
        return result.Reason switch
        {
            "access-denied" => Forbid(),
            "not-found" => NotFound(new { reason = result.Reason }),
            _ => StatusCode(StatusCodes.Status500InternalServerError, new { reason = result.Reason ?? "unknown" }),
        };
    }

    [HttpPost]
    [ActionName("conformance/run")]
    public async Task<IActionResult> RunConformance([FromBody] ConformanceRunRequest request, CancellationToken cancellationToken)
    {
        // Reader access to the requested business process is enough to start a run, and it is
        // checked before any work begins.
        if (!await _accessGuard.HasAccessAsync(HttpContext.User, request.BusinessProcessId, AccessRole.Reader, cancellationToken))
        {
            return Forbid();
        }

        // The period scope string from the request is converted by ParsePeriodScope. A failed
        // outcome becomes 400 carrying outcome.Error.
        var outcome = await _conformanceRunService.RunAsync(
            request.BusinessProcessId,
            request.FromUtc,
            request.ToUtc,
            cancellationToken,
            ParsePeriodScope(request.PeriodScope));
        return outcome.Ok ? Ok(outcome.Result) : BadRequest(new { error = outcome.Error });
    }

    [HttpPost]
    [ActionName("dfg/narration/prefill")]
    public async Task<IActionResult> PrefillNarrationHeadlines([FromBody] NarrationPrefillRequest request, CancellationToken cancellationToken)
    {
        // No access check here; the service receives User and returns the headlines, which go out
        // as 200.
        IReadOnlyList<NarrationHeadline> headlines = await _dfgNarrationService.PrefillHeadlinesAsync(request.ContextId, User, cancellationToken);
        return Ok(headlines);
    }

    [HttpGet]
    [ActionName("model-quality")]
    public async Task<IActionResult> GetModelQuality([FromQuery] Guid contextId, CancellationToken cancellationToken)
    {
        // contextId is the Id of a discovery pipeline run. It is read without tracking because it
        // is never modified, and a missing run gives 404 before access is checked.
        DiscoveryPipelineRun? run = await _aiDbContext.DiscoveryPipelineRuns
            .AsNoTracking()
            .FirstOrDefaultAsync(item => item.Id == contextId, cancellationToken);
        if (run is null)
        {
            return NotFound();
        }

        if (!await _accessGuard.HasAccessAsync(User, run.BusinessProcessId, AccessRole.Reader, cancellationToken))
        {
            return Forbid();
        }

        // Quality is derived from the run's stored ModuleResults.
        return Ok(new { quality = ModelQualityReader.Read(run.ModuleResults) });
    }

    [HttpGet]
    [ActionName("dfg/narration/explain")]
    public async Task<IActionResult> ExplainElement(
        [FromQuery] Guid contextId,
        [FromQuery] string elementType,
        [FromQuery] string elementId,
        CancellationToken cancellationToken)
    {
        // Whatever the service returns is sent as 200; access and missing data are handled inside
        // the service.
        ExplainElementResult result = await _dfgNarrationService.ExplainElementAsync(contextId, elementType, elementId, User, cancellationToken);
        return Ok(result);
    }

    [HttpPost]
    [ActionName("dfg/narration/explain")]
    public async Task<IActionResult> ExplainScopedElement([FromBody] ScopedExplainRequest request, CancellationToken cancellationToken)
    {
        // Unlike the GET variant, the client supplies the graph snapshot, so the explanation is
        // based on that graph rather than only the stored context.
        ExplainElementResult result = await _dfgNarrationService.ExplainScopedElementAsync(
            request.ContextId,
            request.Graph,
            request.ElementType,
            request.ElementId,
            User,
            cancellationToken);
        return Ok(result);
    }

    [HttpPost]
    [ActionName("dfg/narration/storytelling/start")]
    public async Task<IActionResult> StartStorytelling([FromBody] NarrationStorytellingRequest request, CancellationToken cancellationToken)
    {
        // Success only starts a stream, so the response is an empty 202 and the story itself is
        // not in this body.
        NarrationStartResult result = await _dfgNarrationService.StartStorytellingStreamAsync(request.ContextId, request.From, request.To, User, cancellationToken);
        if (result.Accepted)
        {
            return Accepted();
        }

        // Denial and absence share one reason and both become 404. An exhausted budget becomes
        // 429.
        return result.Reason switch
        {
            "not-found-or-denied" => NotFound(new { reason = result.Reason }),
            "budget-exhausted" => StatusCode(StatusCodes.Status429TooManyRequests, new { reason = result.Reason }),
            _ => StatusCode(StatusCodes.Status500InternalServerError, new { reason = result.Reason ?? "unknown" }),
        };
    }

    /// <summary>
    /// Unlisted cycle kinds become "none".
    /// </summary>
    private static string CycleKindToKebabCase(CycleKind kind) => kind switch
    {
        CycleKind.SelfLoop => "self-loop",
        CycleKind.ShortLoop => "short-loop",
        CycleKind.LongLoop => "long-loop",
        _ => "none",
    };

    /// <summary>
    /// Unlisted statuses become "unknown".
    /// </summary>
    private static string ConformanceToKebabCase(ConformanceElementStatus status) => status switch
    {
        ConformanceElementStatus.Fit => "fit",
        ConformanceElementStatus.Skip => "skip",
        ConformanceElementStatus.Extra => "extra",
        ConformanceElementStatus.OrderViolation => "order-violation",
        _ => "unknown",
    };

    /// <summary>
    /// Unlisted kinds fall through to "complete".
    /// </summary>
    private static string CompletenessKindToKebabCase(TraceCompletenessKind kind) => kind switch
    {
        TraceCompletenessKind.LeftTruncated => "left-truncated",
        TraceCompletenessKind.RightCensored => "right-censored",
        TraceCompletenessKind.BothEnds => "both-ends",
        _ => "complete",
    };

    [HttpGet]
    [ActionName("comparison")]
    public async Task<IActionResult> GetComparison([FromQuery] Guid baselineSnapshotId, [FromQuery] Guid candidateSnapshotId)
    {
        // Distinct owning processes of the two snapshots. 0 means neither snapshot exists, 2 means
        // they belong to different processes, and 1 means a shared process. Passing the same Id
        // twice also gives 1.
        List<Guid> businessProcessIds = await _aiDbContext.ProcessSnapshots
            .Where(snapshot => snapshot.Id == baselineSnapshotId || snapshot.Id == candidateSnapshotId)
            .Select(snapshot => snapshot.BusinessProcessId)
            .Distinct()
            .ToListAsync(HttpContext.RequestAborted);

        if (businessProcessIds.Count == 0)
        {
            return NotFound(new { error = "Снапшоты не найдены" });
        }

        if (businessProcessIds.Count > 1)
        {
            return BadRequest(new { error = "Снапшоты принадлежат разным бизнес-процессам" });
        }

        // The action has no CancellationToken parameter, so HttpContext.RequestAborted is used
        // throughout.
        if (!await _accessGuard.HasAccessAsync(User, businessProcessIds[0], AccessRole.Reader, HttpContext.RequestAborted))
        {
            return Forbid();
        }

        try
        {
            ComparisonGraphView view = await _comparisonGraphService.BuildAsync(baselineSnapshotId, candidateSnapshotId, HttpContext.RequestAborted);
            // Node and edge statuses are sent as the enum member name in lower case.
            return Ok(new
            {
                baselineSnapshotId = view.BaselineSnapshotId,
                candidateSnapshotId = view.CandidateSnapshotId,
                mode = view.Mode,
                nodes = view.Nodes.Select(node => new
                {
                    canonicalName = node.CanonicalName,
                    status = node.Status.ToString().ToLowerInvariant(),
                    baselineFrequency = node.BaselineFrequency,
                    candidateFrequency = node.CandidateFrequency,
                    deltaPercent = node.DeltaPercent,
                }),
                edges = view.Edges.Select(edge => new
                {
                    source = edge.SourceCanonical,
                    target = edge.TargetCanonical,
                    status = edge.Status.ToString().ToLowerInvariant(),
                    baselineFrequency = edge.BaselineFrequency,
                    candidateFrequency = edge.CandidateFrequency,
                }),
            });
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException while building the view is reported as 404 with its
            // message.
            return NotFound(new { error = ex.Message });
        }
    }

    [HttpPost]
    [ActionName("explain")]
    public async Task<IActionResult> Explain([FromBody] ExplainRequest request, CancellationToken cancellationToken)
    {
        // ContextId names a discovery pipeline run. As in GetModelQuality, a missing run gives 404
        // and access is checked against its business process.
        DiscoveryPipelineRun? run = await _aiDbContext.DiscoveryPipelineRuns
            .AsNoTracking()
            .FirstOrDefaultAsync(item => item.Id == request.ContextId, cancellationToken);
        if (run is null)
        {
            return NotFound();
        }

        if (!await _accessGuard.HasAccessAsync(User, run.BusinessProcessId, AccessRole.Reader, cancellationToken))
        {
            return Forbid();
        }

        // The text built for the element is appended to a Russian prompt. The prompt asks for a
        // short answer of two or three sentences with figures, in Russian.
        string context = await _explainContextBuilder.BuildExplainContextAsync(request.ElementType, request.ElementId, request.ContextId, cancellationToken);
        var messages = new List<ChatMessage>
        {
            new(ChatRole.System, "Ты — эксперт по process mining. Объясняй кратко (2-3 предложения), конкретно, с цифрами. Отвечай на русском."),
            new(ChatRole.User, "Объясни этот элемент процесса:\n\n" + context),
        };

        ChatResponse response = await _chatClient.GetResponseAsync(messages, cancellationToken: cancellationToken);
        // An empty or whitespace reply is replaced by a fixed Russian fallback message, and the
        // response is still 200.
        string explanation = string.IsNullOrWhiteSpace(response.Text) ? "Не удалось сгенерировать объяснение" : response.Text;
        return Ok(new { explanation });
    }
}
