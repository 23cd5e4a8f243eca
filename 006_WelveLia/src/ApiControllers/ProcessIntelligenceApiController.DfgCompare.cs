/*
 * Serves a directly-follows-graph comparison between two time periods and a case-completeness
 * report for a discovery pipeline run, and holds the helpers that shape graph and proof data into
 * JSON-ready anonymous objects. Both actions follow the same order: load the run by `contextId`
 * without tracking, return 404 if it is missing, then check reader access for the run's business
 * process, and only then compute anything. Query-string filters arrive as comma-separated lists or
 * a JSON chain and are parsed into ordinal string sets or an `EventAttributeFilterChain`, where
 * null means "no filter". Projections enrich graph nodes and edges with ranks and backbone flags
 * from an optional stable layout.
 */
#nullable enable

using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.Intelligence;
using WelveLia.ApiControllers.Intelligence.Dto;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Mining.Models;
using WelveLia.Mining.Models.StableLayout;
using WelveLia.Services.BusinessProcesses;
using WelveLia.Shared.Enums;

namespace WelveLia.ApiControllers;

public partial class ProcessIntelligenceApiController : ControllerBase
{
    /// <summary>
    /// Maps a proof dossier to the client shape. Verdict and fact status enums become lowercase or
    /// kebab strings, and any unlisted value falls back to "unknown" or "info". `valueImpact` and
    /// `graphProof` are null when the dossier has none, and `engine` is null when there is no
    /// provenance. The inner `Select` calls are lazy, so they are only enumerated when the result
    /// is serialized.
    /// </summary>
    private static object ProjectProofResponse(InsightProofDossier dossier)
    {
        return new
        {
            insightId = dossier.InsightId,
            verdict = dossier.Verdict switch
            {
                ProofVerdict.Confirmed => "confirmed",
                ProofVerdict.Weakened => "weakened",
                ProofVerdict.NotConfirmed => "not-confirmed",
                _ => "unknown"
            },
            verdictSummary = dossier.VerdictSummary,
            facts = dossier.Facts.Select(fact => new
            {
                label = fact.Label,
                expected = fact.Expected,
                actual = fact.Actual,
                status = fact.Status switch
                {
                    ProofFactStatus.Holds => "holds",
                    ProofFactStatus.Weakened => "weakened",
                    ProofFactStatus.Failed => "failed",
                    _ => "info"
                },
                engine = fact.Provenance?.Engine
            }),
            contributors = dossier.Contributors.Select(contributor => new
            {
                caseId = contributor.CaseId,
                valueMinutes = contributor.ValueMinutes,
                sharePercent = contributor.SharePercent
            }),
            valueImpact = dossier.ValueImpact == null ? null : new
            {
                impactHours = dossier.ValueImpact.ImpactHours,
                impactedCases = dossier.ValueImpact.ImpactedCases,
                costModel = dossier.ValueImpact.CostModel
            },
            graphProof = dossier.GraphProof == null ? null : new
            {
                fromUtc = dossier.GraphProof.FromUtc,
                toUtc = dossier.GraphProof.ToUtc,
                highlightActivities = dossier.GraphProof.HighlightActivities,
                colorBy = dossier.GraphProof.ColorBy
            },
            computedAtUtc = dossier.ComputedAtUtc,
            windowFromUtc = dossier.WindowFromUtc,
            windowToUtc = dossier.WindowToUtc,
            charts = dossier.Charts.Select(chart => new
            {
                title = chart.Title,
                kind = chart.Kind,
                valueLabel = chart.ValueLabel,
                points = chart.Points.Select(point => new
                {
                    label = point.Label,
                    value = point.Value
                }),
                engine = chart.Provenance?.Engine
            })
        };
    }

    /// <summary>
    /// Builds an enriched graph over the whole `FullSpanWindow` with `PeriodScopeMode.None` and the
    /// same fixed 5000000 argument that the compare action passes. Every filter is forwarded
    /// unchanged, and a null set means that dimension is not filtered.
    /// </summary>
    private async Task<WindowGraphResult> BuildFullSpanAsync(
        Guid businessProcessId,
        string objectType,
        IReadOnlySet<string>? includeActivities,
        IReadOnlySet<string>? excludeActivities,
        CancellationToken cancellationToken,
        EventAttributeFilterChain? attributeChain = null,
        IReadOnlySet<string>? includeVariants = null,
        IReadOnlySet<string>? excludeVariants = null,
        IReadOnlySet<string>? includeCases = null,
        IReadOnlySet<string>? excludeCases = null)
    {
        var windowResult = await _dfgWindowService.BuildEnrichedAsync(
            businessProcessId,
            FullSpanWindow.FromUtc,
            FullSpanWindow.ToUtc(),
            objectType,
            5000000,
            cancellationToken,
            includeActivities: includeActivities,
            excludeActivities: excludeActivities,
            mode: PeriodScopeMode.None,
            attributeChain: attributeChain,
            includeVariants: includeVariants,
            excludeVariants: excludeVariants,
            includeCases: includeCases,
            excludeCases: excludeCases);
        // The query ran over the full-span bounds, but the returned scope reports no user window,
        // with both `FromUtc` and `ToUtc` set to null.
        return WithUserWindow(windowResult, from: null, to: null);
    }

    /// <summary>
    /// Uses record `with` expressions to return a copy with a replaced scope, so the incoming
    /// result object is not modified.
    /// </summary>
    private static WindowGraphResult WithUserWindow(
        WindowGraphResult result,
        DateTime? from,
        DateTime? to)
        => result with { Scope = result.Scope with { FromUtc = from, ToUtc = to } };

    [HttpGet]
    [ActionName("dfg/compare")]
    public async Task<IActionResult> GetDfgCompare(
        [FromQuery] Guid contextId,
        [FromQuery] DateTime fromA,
        [FromQuery] DateTime toA,
        [FromQuery] DateTime fromB,
        [FromQuery] DateTime toB,
        [FromQuery] string? objectType,
        [FromQuery] string? incAct,
        [FromQuery] string? excAct,
        [FromQuery] string? incVar,
        [FromQuery] string? excVar,
        [FromQuery] string? incCase,
        [FromQuery] string? excCase,
        [FromQuery] string? attrFilters,
        [FromQuery] string? periodScope,
        CancellationToken cancellationToken)
    {
        // Rejects each period whose start is not strictly before its end with a 400. An empty
        // period such as `fromA == toA` fails as well as a reversed one.
        if (fromA >= toA || fromB >= toB)
            return BadRequest(new { error = "Начало каждого периода должно быть раньше его конца" });

        // `contextId` is the pipeline run id. The business process used for access checks and the
        // comparison comes from this run, not from the caller.
        var pipelineRun = await _aiDbContext.DiscoveryPipelineRuns
            .AsNoTracking()
            .FirstOrDefaultAsync(
                pipelineRun => pipelineRun.Id == contextId,
                cancellationToken);
        // The missing-run check comes before the access check, so an unknown id gives 404 even for
        // a caller who would have no access.
        if (pipelineRun is null) return NotFound();

        var hasAccess = await _accessGuard.HasAccessAsync(
            User, pipelineRun.BusinessProcessId, AccessRole.Reader, cancellationToken);
        if (!hasAccess) return Forbid();

        // A blank or whitespace `objectType` falls back to the "Case" lens. The same lens is used
        // for both the comparison and the layout lookup, so the layout matches the graph.
        var lens = string.IsNullOrWhiteSpace(objectType) ? "Case" : objectType;

        // Each CSV parameter becomes an ordinal set, or null when it is absent or holds no
        // entries. An absent or unrecognised `periodScope` becomes `Exact`, and unparseable
        // `attrFilters` become no chain.
        var comparison = await _dfgCompareService.CompareAsync(
            pipelineRun.BusinessProcessId,
            fromA, toA,
            fromB, toB,
            lens,
            5000000,
            cancellationToken,
            includeActivities: ParseActivitySet(incAct),
            excludeActivities: ParseActivitySet(excAct),
            mode: ParsePeriodScope(periodScope),
            attributeChain: ParseAttributeChain(attrFilters),
            includeVariants: ParseActivitySet(incVar),
            excludeVariants: ParseActivitySet(excVar),
            includeCases: ParseActivitySet(incCase),
            excludeCases: ParseActivitySet(excCase));

        // The layout may be null. The projection copes with that through
        // `StableLayoutLookup.From`, which accepts a nullable model.
        var layout = await TryGetLayoutModelAsync(pipelineRun.BusinessProcessId, lens, cancellationToken);

        return Ok(ProjectDfgCompareResponse(comparison, layout));
    }

    private static object ProjectDfgCompareResponse(
        DfgCompareResult comparison,
        GlobalLayoutModel? layout)
    {
        var layoutLookup = StableLayoutLookup.From(layout);

        // A node that is both start and end gets the type "input", because `IsStart` is tested
        // first. `frequency` takes the larger side. Durations come from the baseline for removed
        // nodes and from the candidate for added or common ones. For example, a removed node with
        // baseline frequency 10 and candidate 0 shows frequency 10 with baseline durations.
        var nodes = comparison.Diff.Nodes.Select(node => new
        {
            id = node.ActivityName,
            type = node.IsStart ? "input" : node.IsEnd ? "output" : "default",
            data = new
            {
                label = node.ActivityName,
                diffStatus = DiffStatusToKebabCase(node.Status),
                frequency = Math.Max(node.BaselineFrequency, node.CandidateFrequency),
                avgDuration = (node.Status == DfgDiffStatus.Removed
                    ? node.BaselineAvgDuration
                    : node.CandidateAvgDuration).TotalMinutes,
                medianDuration = (node.Status == DfgDiffStatus.Removed
                    ? node.BaselineMedianDuration
                    : node.CandidateMedianDuration).TotalMinutes,
                frequencyBaseline = node.BaselineFrequency,
                frequencyCandidate = node.CandidateFrequency,
                medianBaseline = node.BaselineMedianDuration.TotalMinutes,
                medianCandidate = node.CandidateMedianDuration.TotalMinutes,
                avgBaseline = node.BaselineAvgDuration.TotalMinutes,
                avgCandidate = node.CandidateAvgDuration.TotalMinutes,
                deltaFrequencyPercent = node.FrequencyDeltaPercent,
                deltaMedianPercent = node.MedianDeltaPercent,
                globalRank = layoutLookup.RankOf(node.ActivityName),
                orderIndex = layoutLookup.OrderOf(node.ActivityName),
                isBackbone = layoutLookup.IsBackboneNode(node.ActivityName)
            }
        });

        // Edge ids join source and target with "->". An edge from "A" to "B" gets the id "A->B",
        // so ids stay unique only while activity names do not contain that separator. Frequency
        // and duration are chosen by the same removed-or-candidate rule as for nodes.
        var edges = comparison.Diff.Edges.Select(edge => new
        {
            id = $"{edge.Source}->{edge.Target}",
            source = edge.Source,
            target = edge.Target,
            data = new
            {
                diffStatus = DiffStatusToKebabCase(edge.Status),
                frequency = Math.Max(edge.BaselineFrequency, edge.CandidateFrequency),
                avgDuration = (edge.Status == DfgDiffStatus.Removed
                    ? edge.BaselineAvgDuration
                    : edge.CandidateAvgDuration).TotalMinutes,
                medianDuration = (edge.Status == DfgDiffStatus.Removed
                    ? edge.BaselineMedianDuration
                    : edge.CandidateMedianDuration).TotalMinutes,
                frequencyBaseline = edge.BaselineFrequency,
                frequencyCandidate = edge.CandidateFrequency,
                medianBaseline = edge.BaselineMedianDuration.TotalMinutes,
                medianCandidate = edge.CandidateMedianDuration.TotalMinutes,
                avgBaseline = edge.BaselineAvgDuration.TotalMinutes,
                avgCandidate = edge.CandidateAvgDuration.TotalMinutes,
                deltaFrequencyPercent = edge.FrequencyDeltaPercent,
                deltaMedianPercent = edge.MedianDeltaPercent,
                isBackbone = layoutLookup.IsBackboneEdge(edge.Source, edge.Target)
            }
        });

        // Each summary count is a separate pass over the diff. Common items are not counted, so
        // added plus removed can be smaller than the number of nodes or edges.
        return new
        {
            nodes,
            edges,
            summary = new
            {
                addedNodes = comparison.Diff.Nodes.Count(node => node.Status == DfgDiffStatus.Added),
                removedNodes = comparison.Diff.Nodes.Count(node => node.Status == DfgDiffStatus.Removed),
                addedEdges = comparison.Diff.Edges.Count(edge => edge.Status == DfgDiffStatus.Added),
                removedEdges = comparison.Diff.Edges.Count(edge => edge.Status == DfgDiffStatus.Removed),
                baselineCaseCount = comparison.BaselineCaseCount,
                candidateCaseCount = comparison.CandidateCaseCount,
                boundaryCaseCount = comparison.BoundaryCaseCount
            }
        };
    }

    /// <summary>
    /// Any status other than `Added` or `Removed` is reported as "common".
    /// </summary>
    private static string DiffStatusToKebabCase(DfgDiffStatus status) => status switch
    {
        DfgDiffStatus.Added => "added",
        DfgDiffStatus.Removed => "removed",
        _ => "common"
    };

    /// <summary>
    /// Converts the window's scope with `GraphScopeResponse.From` and delegates to the graph
    /// overload.
    /// </summary>
    private static object ProjectDfgResponse(WindowGraphResult windowGraph, GlobalLayoutModel? layout)
        => ProjectDfgResponse(windowGraph.Graph, layout, GraphScopeResponse.From(windowGraph.Scope));

    /// <summary>
    /// Projects a single graph with the same node and edge id scheme as the compare projection, so
    /// layout ranks and backbone flags line up across both views. `scope` is passed through and may
    /// be null.
    /// </summary>
    private static object ProjectDfgResponse(
        DirectlyFollowsGraph dfg,
        GlobalLayoutModel? layout,
        GraphScopeResponse? scope)
    {
        var layoutLookup = StableLayoutLookup.From(layout);

        var nodes = dfg.Nodes.Select(node => new
        {
            id = node.ActivityName,
            type = node.IsStart ? "input" : node.IsEnd ? "output" : "default",
            data = new
            {
                label = node.ActivityName,
                frequency = node.Frequency,
                avgDuration = node.AvgDuration.TotalMinutes,
                medianDuration = node.MedianDuration.TotalMinutes,
                p95Duration = node.P95Duration.TotalMinutes,
                bottleneckScore = node.BottleneckScore,
                reworkScore = node.ReworkScore,
                rcaRank = node.RcaRank,
                rcaClusterId = node.RcaClusterId,
                conformance = ConformanceToKebabCase(node.Conformance),
                globalRank = layoutLookup.RankOf(node.ActivityName),
                orderIndex = layoutLookup.OrderOf(node.ActivityName),
                isBackbone = layoutLookup.IsBackboneNode(node.ActivityName)
            }
        });

        var edges = dfg.Edges.Select(edge => new
        {
            id = $"{edge.Source}->{edge.Target}",
            source = edge.Source,
            target = edge.Target,
            data = new
            {
                frequency = edge.Frequency,
                avgDuration = edge.AvgDuration.TotalMinutes,
                medianDuration = edge.MedianDuration.TotalMinutes,
                p95Duration = edge.P95Duration.TotalMinutes,
                cycleKind = CycleKindToKebabCase(edge.CycleKind),
                cycleId = edge.CycleId,
                conformance = ConformanceToKebabCase(edge.Conformance),
                objectType = edge.ObjectType,
                isBackbone = layoutLookup.IsBackboneEdge(edge.Source, edge.Target)
            }
        });

        return new { nodes, edges, scope };
    }

    // Truncated case ids from the discovery completeness report (one JSON parse instead of a
    // per-activity/per-edge scan). Empty when there is no report.
    private static IReadOnlySet<string> ParseTruncatedCaseIds(string? completenessReportJson)
    {
        // A run with no report yields an empty set rather than null, so callers can test
        // membership without a null check.
        if (completenessReportJson is not { } json)
            return new HashSet<string>();

        // A JSON `null` literal deserializes to null and also gives an empty set. Case ids are
        // compared with ordinal, case-sensitive matching.
        var report = System.Text.Json.JsonSerializer.Deserialize<WelveLia.Mining.Models.CompletenessReport>(json);
        return report is not null
            ? report.Cases.Select(caseItem => caseItem.CaseId).ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>();
    }

    /// <summary>
    /// Used for activities, variants and cases alike. Entries are trimmed and empty entries
    /// dropped, so "A, B,,A" becomes {"A","B"}.
    /// </summary>
    private static IReadOnlySet<string>? ParseActivitySet(string? csv)
    {
        if (string.IsNullOrWhiteSpace(csv)) return null;
        var set = csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.Ordinal);
        // Input made only of commas and spaces, such as " , ", leaves no entries and returns null.
        // A non-empty string therefore never turns into an empty set that would match nothing.
        return set.Count > 0 ? set : null;
    }

    // Attribute-filter chain from replay-state `flt=` (AndQ/OrQ). Empty/unparseable → null
    // (no chain).
    private static EventAttributeFilterChain? ParseAttributeChain(string? attrFilters)
    {
        if (string.IsNullOrWhiteSpace(attrFilters)) return null;
        AttrChainDto? dto;
        try
        {
            // Malformed JSON is swallowed and treated as no chain, so a bad `attrFilters` value
            // silently means "unfiltered" rather than an error response.
            dto = JsonSerializer.Deserialize<AttrChainDto>(attrFilters, AttrChainJsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
        if (dto?.Filters is not { Count: > 0 }) return null;
        // Filters with a blank key are dropped. An unrecognised operator falls back to `Equals`,
        // and missing values become an empty collection.
        var filters = dto.Filters
            .Where(f => !string.IsNullOrWhiteSpace(f.Key))
            .Select(f => new EventAttributeFilter(f.Key, AttributeFilterTokens.TryParseOp(f.Op, out var op) ? op : AttributeFilterOp.Equals, f.Values ?? [], AttributeFilterTokens.ParseScope(f.Scope)))
            .ToList();
        var chain = new EventAttributeFilterChain(filters, AttributeFilterTokens.ParseCombinator(dto.Combinator));
        // A chain can still be empty after building, for example when every key was blank, and
        // then null is returned just as for absent input.
        return chain.IsEmpty ? null : chain;
    }

    // The period-compare endpoint's `[FromQuery]` anchor (scope drawer). Defaults to Exact — the
    // literal "the exact selected start/end" reading — so an absent/unknown value matches the prior
    // behaviour (no `?periodScope=` on a compare request) bit for bit.
    private static PeriodScopeMode ParsePeriodScope(string? raw)
        => Enum.TryParse<PeriodScopeMode>(raw, ignoreCase: true, out var mode) ? mode : PeriodScopeMode.Exact;

    /// <summary>
    /// If either bound is missing, the window is treated as open and the mode is forced to `None`
    /// whatever `periodScope` says. With `from` set and `to` null the result is `None`. With both
    /// bounds set, `ParsePeriodScope` applies its `Exact` default.
    /// </summary>
    private static PeriodScopeMode ResolvePeriodMode(DateTime? from, DateTime? to, string? periodScope)
        => from is null || to is null ? PeriodScopeMode.None : ParsePeriodScope(periodScope);

    /// <summary>
    /// Uses the same load, 404 and access order as the compare action, then answers 204 when the
    /// run has no stored report.
    /// </summary>
    [HttpGet]
    [ActionName("completeness")]
    public async Task<IActionResult> GetCompleteness(
        [FromQuery] Guid contextId,
        CancellationToken cancellationToken)
    {
        var pipelineRun = await _aiDbContext.DiscoveryPipelineRuns
            .AsNoTracking()
            .FirstOrDefaultAsync(
                pipelineRun => pipelineRun.Id == contextId,
                cancellationToken);

        if (pipelineRun is null)
            return NotFound();

        var hasAccess = await _accessGuard.HasAccessAsync(
            User,
            pipelineRun.BusinessProcessId,
            AccessRole.Reader,
            cancellationToken);

        if (!hasAccess)
            return Forbid();

        if (pipelineRun.CompletenessReportJson is not { } json)
            return NoContent();

        // A stored JSON `null` literal deserializes to null and also yields 204. Invalid JSON is
        // not caught here, so the `JsonException` from `JsonSerializer` propagates to the caller.
        var report = JsonSerializer.Deserialize<WelveLia.Mining.Models.CompletenessReport>(json);
        if (report is null)
            return NoContent();

        return Ok(ProjectCompletenessResponse(report));
    }

    /// <summary>
    /// Copies the report's summary figures as they are and maps each case's kind through
    /// `CompletenessKindToKebabCase`. The case list is projected lazily and enumerated during
    /// serialization.
    /// </summary>
    private static object ProjectCompletenessResponse(WelveLia.Mining.Models.CompletenessReport report)
    {
        return new
        {
            dataSpanStart = report.DataSpanStart,
            dataSpanEnd = report.DataSpanEnd,
            totalCases = report.TotalCases,
            completeCases = report.CompleteCases,
            leftTruncatedCases = report.LeftTruncatedCases,
            rightCensoredCases = report.RightCensoredCases,
            bothEndsCases = report.BothEndsCases,
            incompleteFraction = report.IncompleteFraction,
            startActivities = report.StartActivities,
            endActivities = report.EndActivities,
            cases = report.Cases.Select(caseItem => new
            {
                caseId = caseItem.CaseId,
                kind = CompletenessKindToKebabCase(caseItem.Kind),
                startConfidence = caseItem.StartConfidence,
                endConfidence = caseItem.EndConfidence,
                firstActivity = caseItem.FirstActivity,
                lastActivity = caseItem.LastActivity
            })
        };
    }
}
