/*
 * Validates a graph selection and loads its traces from the live event log. It rejects scenario or
 * comparison selections, unknown period modes, and runs that are foreign, superseded by a newer
 * run or not completed. For a complete-only selection it collects case ids from the run's stored
 * completeness report. It also turns the selection's attribute filter definitions into a filter
 * chain. The validated inputs then go to IDfgWindowService, which builds the actual traces.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.Metrics;
using WelveLia.Mining.Models;
using CoreModels = WelveLia.AI.Models;

namespace WelveLia.AI.Services.Intelligence;

public sealed class GraphAnalysisService(AiDbContext database, IDfgWindowService windows)
{
    public async Task<AnalysisTraceResult> LoadAsync(
        Guid businessProcessId,
        MetricQuerySpec spec,
        CancellationToken cancellationToken)
    {
        // A spec without a graph selection cannot be resolved and fails immediately.
        var selection = spec.GraphSelection ??
            throw new ArgumentException("Не задана область графа");
        // The live log has no data for scenarios or comparisons, so those selections are refused
        // rather than answered with the wrong graph.
        if (selection.ScenarioId != null || selection.Comparison)
            throw new ArgumentException("Выбран сценарий или сравнение. Расчёт по живому журналу не описывает этот граф.");
        // This guards against integer values cast into PeriodScopeMode that name no member.
        if (!Enum.IsDefined(spec.PeriodMode))
            throw new ArgumentException("Неизвестный режим охвата периода");
        // Matching on both the run id and the process id keeps one process from reading another
        // process's run.
        var run = await database.DiscoveryPipelineRuns.AsNoTracking()
                      .FirstOrDefaultAsync(item =>
                          item.Id == selection.RunId &&
                          item.BusinessProcessId == businessProcessId,
                          cancellationToken)
                  ?? throw new ArgumentException("Прогон не принадлежит выбранному процессу или недоступен");
        // The run must be the latest by StartedAt for the process, and its status must be exactly
        // "Completed"; otherwise the caller is told to open that run.
        var hasNewerRun = await database.DiscoveryPipelineRuns.AnyAsync(item =>
                              item.BusinessProcessId == businessProcessId &&
                              item.StartedAt > run.StartedAt,
                              cancellationToken);
        if (hasNewerRun || run.Status != "Completed")
            throw new ArgumentException(
                "Для расчёта по текущим данным откройте последний завершённый прогон.");
        // A null set means no case restriction. A complete-only selection uses the case ids listed
        // in the stored report, compared ordinally and case-sensitively.
        IReadOnlySet<string>? completeCaseIds = null;
        if (selection.CompleteOnly)
        {
            var report = run.CompletenessReportJson == null
                ? null
                : JsonSerializer.Deserialize<CompletenessReport>(
                    run.CompletenessReportJson);
            // Missing report JSON and JSON that deserializes to null are both treated as an
            // unusable filter.
            if (report == null)
                throw new ArgumentException(
                    "Отчёт полноты недоступен: фильтр полных кейсов нельзя применить.");
            completeCaseIds = report.Cases
                .Select(item => item.CaseId)
                .ToHashSet(StringComparer.Ordinal);
        }
        EventAttributeFilterChain? eventFilters = null;
        if (selection.AttributeFilters is { } attributeFilters)
        {
            // The combinator must be exactly lowercase "and" or "or"; the pattern match is
            // case-sensitive.
            if (attributeFilters.Combinator is not ("and" or "or"))
                throw new ArgumentException("Неизвестный комбинатор фильтра");
            var predicates = new List<EventAttributeFilter>();
            foreach (var predicate in attributeFilters.Filters)
            {
                // A single bad predicate fails the whole request instead of being skipped. An
                // empty filter list still yields a chain with no predicates.
                if (!AttributeFilterTokens.TryParseOp(predicate.Op, out var op) ||
                    predicate.Scope is not ("case" or "event"))
                    throw new ArgumentException("Неизвестный оператор или область фильтра");
                var filter = new EventAttributeFilter(
                    predicate.Key,
                    op,
                    predicate.Values,
                    AttributeFilterTokens.ParseScope(predicate.Scope));
                // IsValid is a final check after the operator and scope tokens have parsed.
                if (!filter.IsValid()) throw new ArgumentException("Некорректный фильтр атрибутов");
                predicates.Add(filter);
            }
            eventFilters = new EventAttributeFilterChain(
                predicates,
                AttributeFilterTokens.ParseCombinator(attributeFilters.Combinator));
        }
        // The spec's window, object type and period mode are passed along unchanged together with
        // the built filters and case set.
        return await windows.BuildAnalysisTracesAsync(businessProcessId, spec.FromUtc, spec.ToUtc,
            spec.ObjectType, spec.PeriodMode, eventFilters, selection, completeCaseIds,
            cancellationToken);
    }
}
