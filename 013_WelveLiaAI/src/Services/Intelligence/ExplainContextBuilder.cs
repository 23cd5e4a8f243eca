/*
 * Builds a plain-text Russian description of a selected element: a DFG node or edge, a stored
 * insight, a metric or a conformance deviation. The unscoped path reads the DFG, fitness and
 * deviations from a discovery context looked up by contextId, and reads insights from the
 * database. The scoped path validates a graph snapshot, reloads its traces through
 * GraphAnalysisService and rebuilds the DFG. It then formats the element with the same node and
 * edge formatters and appends the analysis scope as JSON. Missing data mostly yields an
 * explanatory string rather than an exception.
 */
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.Discovery;
using WelveLia.AI.Services.Metrics;
using WelveLia.Mining.Algorithms;
using WelveLia.Mining.Models;
using CoreModels = WelveLia.AI.Models;

namespace WelveLia.AI.Services.Intelligence;

public sealed class ExplainContextBuilder
{
    private readonly IDiscoveryContextStore contextStore;
    private readonly AiDbContext aiDbContext;
    /// <summary>
    /// Optional, but BuildScopedExplainContextAsync throws without it.
    /// </summary>
    private readonly GraphAnalysisService? graphAnalysisService;

    public ExplainContextBuilder(
        IDiscoveryContextStore contextStore,
        AiDbContext aiDbContext,
        GraphAnalysisService? graphAnalysisService = null)
    {
        this.contextStore = contextStore;
        this.aiDbContext = aiDbContext;
        this.graphAnalysisService = graphAnalysisService;
    }

    public async Task<string> BuildExplainContextAsync(string elementType, string elementId, Guid? contextId, CancellationToken cancellationToken)
    {
        // The insight branch ignores contextId. Any unrecognised type falls back to a one-line
        // description of the raw type and id.
        return elementType switch
        {
            "dfg-node" => BuildDfgNodeContext(elementId, contextId),
            "dfg-edge" => BuildDfgEdgeContext(elementId, contextId),
            "insight" => await BuildInsightContextAsync(elementId, cancellationToken),
            "metric" => BuildMetricContext(elementId, contextId),
            "deviation" => BuildDeviationContext(elementId, contextId),
            _ => $"Элемент: тип={elementType}, id={elementId}"
        };
    }

    public async Task<string> BuildScopedExplainContextAsync(
        Guid businessProcessId,
        CoreModels.Intelligence.GraphSnapshot graph,
        string elementType,
        string elementId,
        CancellationToken cancellationToken)
    {
        // Both the injected service and the snapshot's Analysis selection are required; nothing is
        // computed without them.
        if (graphAnalysisService == null || graph.Analysis == null)
            throw new ArgumentException("Область анализа графа недоступна");
        // A missing start falls back to the Unix epoch from FullSpanWindow, and a missing end
        // falls back to the current UTC time.
        var fromUtc = ParseDate(graph.TimeFrom, FullSpanWindow.FromUtc);
        var toUtc = ParseDate(graph.TimeTo, DateTime.UtcNow);
        // An empty or reversed range is rejected, and PeriodScope must name a PeriodScopeMode
        // value, matched case-insensitively.
        if (fromUtc >= toUtc ||
            !Enum.TryParse<Mining.Models.PeriodScopeMode>(graph.PeriodScope, true, out var mode))
            throw new ArgumentException("Некорректный период графа");
        // The query counts events with no dimension or extra filters. A blank or "standard"
        // perspective is mapped to "Case"; any other value is passed through as the object type.
        var spec = new MetricQuerySpec(
            ProcessMeasure.EventCount,
            ProcessDimension.None,
            [],
            fromUtc,
            toUtc,
            string.IsNullOrWhiteSpace(graph.Perspective) || graph.Perspective == "standard" ? "Case" : graph.Perspective)
        { GraphSelection = graph.Analysis, PeriodMode = mode };
        var analysis = await graphAnalysisService.LoadAsync(businessProcessId, spec, cancellationToken);
        // The DFG is rebuilt from the freshly loaded traces, so only node and edge elements can be
        // described in this path.
        var dfg = new DfgBuilder().Build(analysis.Traces);
        string result = elementType switch
        {
            "dfg-node" => FormatDfgNode(elementId, dfg),
            "dfg-edge" => FormatDfgEdge(elementId, dfg),
            _ => throw new ArgumentException("Этот тип элемента не поддерживает объяснение области графа")
        };
        return result + "\nПаспорт области: " +
            JsonSerializer.Serialize(analysis.Scope);
    }

    /// <summary>
    /// Parses with the invariant culture; a string without an offset is read as UTC and the result
    /// is converted to UTC. Only null uses the fallback, and any unparseable text throws.
    /// </summary>
    private static DateTime ParseDate(string? value, DateTime fallback)
    {
        if (value == null) return fallback;
        if (DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal |
            System.Globalization.DateTimeStyles.AdjustToUniversal, out var parsed))
            return parsed;
        throw new ArgumentException("Некорректная дата графа");
    }

    private string BuildDfgNodeContext(string activityName, Guid? contextId)
    {
        var dfg = GetDfg(contextId);
        return FormatDfgNode(activityName, dfg);
    }

    private static string FormatDfgNode(string activityName, DirectlyFollowsGraph? dfg)
    {
        if (dfg == null)
            return $"Активность: {activityName} (данные DFG недоступны)";
        var dfgNode = dfg.Nodes.FirstOrDefault(dfgNode => dfgNode.ActivityName == activityName);
        if (dfgNode == null)
            return $"Активность: {activityName} (не найдена в DFG)";
        
        var inEdges = dfg.Edges.Where(edge => edge.Target == activityName).ToList();
        var outEdges = dfg.Edges.Where(edge => edge.Source == activityName).ToList();
        // The share is measured against the summed frequency of all nodes. For example, a node
        // with frequency 30 in a graph totalling 120 prints as 25% with P0 formatting.
        var totalFreq = dfg.Nodes.Sum(dfgNode => dfgNode.Frequency);
        var pct = totalFreq > 0 ? (double)dfgNode.Frequency / totalFreq : 0;
        
        var sb = new StringBuilder();
        sb.AppendLine($"Активность: {dfgNode.ActivityName}");
        sb.AppendLine($"Частота: {dfgNode.Frequency} ({pct:P0} от общего)");
        sb.AppendLine($"Среднее время: {dfgNode.AvgDuration.TotalMinutes:F1} мин");
        // IsStart is tested first, so a node that is both start and end is labelled as a start
        // node.
        sb.AppendLine($"Тип: {(dfgNode.IsStart ? "начальная" : dfgNode.IsEnd ? "конечная" : "промежуточная")}");
        
        // Incoming and outgoing lines are omitted entirely when the node has no such edges.
        if (inEdges.Count > 0)
            sb.AppendLine($"Входящие потоки: {string.Join(", ", inEdges.Select(edge => $"{edge.Source} ({edge.Frequency})"))}");
        if (outEdges.Count > 0)
            sb.AppendLine($"Исходящие потоки: {string.Join(", ", outEdges.Select(edge => $"{edge.Target} ({edge.Frequency})"))}");
        
        return sb.ToString();
    }

    private string BuildDfgEdgeContext(string edgeId, Guid? contextId)
    {
        var dfg = GetDfg(contextId);
        return FormatDfgEdge(edgeId, dfg);
    }

    private static string FormatDfgEdge(string edgeId, DirectlyFollowsGraph? dfg)
    {
        if (dfg == null)
            return $"Переход: {edgeId} (данные DFG недоступны)";

        // The id is split only at the first "->", and both parts are trimmed. For example, "A ->
        // B" becomes source "A" and target "B"; an id with no arrow gets the format message.
        var parts = edgeId.Split("->", 2);
        if (parts.Length != 2)
            return $"Переход: {edgeId} (неверный формат, ожидается Source->Target)";

        var source = parts[0].Trim();
        var target = parts[1].Trim();

        var dfgEdge = dfg.Edges.FirstOrDefault(dfgEdge => dfgEdge.Source == source && dfgEdge.Target == target);
        if (dfgEdge == null)
            return $"Переход: {source} -> {target} (не найден в DFG)";

        // The percentage is this edge's frequency over the summed frequency of every edge, not
        // only the edges leaving the source.
        var totalFreq = dfg.Edges.Sum(dfgEdge => dfgEdge.Frequency);
        var pct = totalFreq > 0 ? (double)dfgEdge.Frequency / totalFreq : 0;
        
        var sb = new StringBuilder();
        sb.AppendLine($"Переход: {dfgEdge.Source} -> {dfgEdge.Target}");
        sb.AppendLine($"Частота: {dfgEdge.Frequency} ({pct:P0} от общего потока)");
        sb.AppendLine($"Среднее время перехода: {dfgEdge.AvgDuration.TotalMinutes:F1} мин");
        
        return sb.ToString();
    }

    private async Task<string> BuildInsightContextAsync(string insightIdString, CancellationToken cancellationToken)
    {
        // A non-GUID id returns early, so the database is never queried for it.
        if (!Guid.TryParse(insightIdString, out var insightId))
            return $"Инсайт: {insightIdString} (неверный формат ID)";

        // The insight is read without change tracking because it is only formatted.
        var insight = await aiDbContext.PigInsights
            .AsNoTracking()
            .FirstOrDefaultAsync(pigInsight => pigInsight.Id == insightId, cancellationToken);

        if (insight == null)
            return $"Инсайт: {insightIdString} (не найден)";

        var sb = new StringBuilder();
        sb.AppendLine($"Инсайт: {insight.Title}");
        sb.AppendLine($"Серьёзность: {insight.Severity}");
        sb.AppendLine($"Описание: {insight.Description}");
        
        return sb.ToString();
    }

    private string BuildMetricContext(string metricName, Guid? contextId)
    {
        if (contextId != null)
        {
            var ctx = contextStore.Get(contextId.Value);
            // Only the name "fitness" with a stored "mining.fitness" value gets a numeric line;
            // every other metric returns just its name.
            if (ctx != null && metricName == "fitness" && ctx.Has("mining.fitness"))
            {
                var fitness = ctx.GetValueOrDefault<double>("mining.fitness");
                return $"Метрика: Fitness = {fitness:F2} (соответствие модели процесса)";
            }
        }
        return $"Метрика: {metricName}";
    }

    private string BuildDeviationContext(string deviationInfo, Guid? contextId)
    {
        if (contextId == null)
            return $"Девиация: {deviationInfo} (нет контекста)";

        var ctx = contextStore.Get(contextId.Value);
        var deviations = ctx?.Get<IReadOnlyList<WelveLia.Mining.Models.ConformanceDeviation>>("conformance.deviations");

        // A missing context, a missing key and an empty list all give the same "unavailable" text.
        if (deviations == null || deviations.Count == 0)
            return $"Девиация: {deviationInfo} (девиации недоступны)";

        var sb = new StringBuilder();
        sb.AppendLine($"Запрос о девиации: {deviationInfo}");
        sb.AppendLine($"Всего девиаций: {deviations.Count}");
        sb.AppendLine("Примеры:");
        
        // At most five deviations are listed as examples, while the total count still reflects the
        // whole list. A null actual activity is shown as skipped.
        foreach (var dev in deviations.Take(5))
        {
            sb.AppendLine($"  - Case {dev.CaseId}: {dev.DeviationType} " +
                         $"(ожидалось: {dev.ExpectedActivity}, факт: {dev.ActualActivity ?? "пропущено"})");
        }
        
        return sb.ToString();
    }

    /// <summary>
    /// Returns null when no contextId is given, the context is unknown or it holds no "mining.dfg"
    /// entry; the formatters report this as unavailable data.
    /// </summary>
    private DirectlyFollowsGraph? GetDfg(Guid? contextId)
    {
        if (contextId == null)
            return null;
        var ctx = contextStore.Get(contextId.Value);
        return ctx?.Get<DirectlyFollowsGraph>("mining.dfg");
    }
}
