/*
 * Gives readable names to placeholder nodes in a layout graph: activities and events whose trimmed
 * label still equals one of the two placeholder constants. Functions are renamed first. For each
 * placeholder function, a breadth-first search finds the nearest named neighbour in each
 * direction, and that context goes to the language model. Events are renamed second, from the
 * named functions on both sides of them. Each pass has its own per-call cache, so an identical
 * context pair is sent to the model only once. When the model fails or answers blank, a template
 * name is built from the neighbouring labels instead.
 */
using WelveLia.AI.Services;
using WelveLia.Infrastructure.Ai.Models.Layout;
using Microsoft.Extensions.Logging;

namespace WelveLia.Infrastructure.Ai.Services.Layout;

/// <summary>
/// Service responsible for generating meaningful names for auto-generated events and functions
/// </summary>
public class AutoEventNamingService : IAutoEventNamingService
{
    /// <summary>
    /// Placeholder labels that mark a node for renaming; they are compared after trimming and
    /// ignoring case, and only against nodes of the matching element type.
    /// </summary>
    private const string AutoEventLabel = "Авто событие";
    private const string AutoFunctionLabel = "Авто функция";

    private readonly ILLMService _llmService;
    private readonly ILogger<AutoEventNamingService> _logger;

    public AutoEventNamingService(LLMService llmService, ILogger<AutoEventNamingService> logger)
    {
        _llmService = llmService;
        _logger = logger;
    }

    /// <summary>
    /// Generate meaningful names for all remaining auto-generated nodes.
    /// </summary>
    public async Task EnrichAutoEventsAsync(LayoutGraph graph, CancellationToken ct)
    {
        // A null graph or one with no nodes is left untouched.
        if (graph == null || graph.Nodes.Count == 0)
        {
            return;
        }

        var functionCache = new Dictionary<(string PreviousTitle, string NextTitle), string?>();
        // Functions must be renamed before events: event renaming looks only for named functions,
        // and a placeholder function counts as named once its label has been replaced.
        await RenameAutoFunctionsAsync(graph, functionCache, ct).ConfigureAwait(false);

        var cache = new Dictionary<(string SourceFunction, string TargetFunction), string?>();
        await RenameAutoEventsAsync(graph, cache, ct).ConfigureAwait(false);
    }

    private async Task RenameAutoFunctionsAsync(
        LayoutGraph graph,
        Dictionary<(string PreviousTitle, string NextTitle), string?> cache,
        CancellationToken ct)
    {
        // The node list is materialised before any label changes, so the set of nodes to rename is
        // fixed before the first rename.
        var autoFunctions = graph.Nodes
            .Where(IsAutoFunction)
            .ToList();

        foreach (var functionNode in autoFunctions)
        {
            ct.ThrowIfCancellationRequested();

            // Each side yields null when no named node is reachable or when more than one distinct
            // candidate is found.
            string? previousLabel = FindNearestLabel(functionNode, searchIncoming: true, predicate: IsNamedFunctionOrEvent);
            string? nextLabel = FindNearestLabel(functionNode, searchIncoming: false, predicate: IsNamedFunctionOrEvent);

            // A skipped function keeps its placeholder label, so later searches still pass through
            // it as transparent.
            if (string.IsNullOrWhiteSpace(previousLabel) && string.IsNullOrWhiteSpace(nextLabel))
            {
                _logger.LogDebug("Skipping auto function {FunctionId} due to missing context", functionNode.Id);
                continue;
            }

            // A null side becomes an empty string in the key, so a function with only a next
            // neighbour "X" caches under ("", "X").
            var cacheKey = (PreviousTitle: previousLabel ?? string.Empty, NextTitle: nextLabel ?? string.Empty);
            if (!cache.TryGetValue(cacheKey, out var functionName))
            {
                var generated = await GenerateFunctionNameAsync(previousLabel, nextLabel, ct).ConfigureAwait(false);
                functionName = generated;
                // The fallback is stored in the cache too, so a failed or blank model answer is
                // not retried for the same context pair.
                if (string.IsNullOrWhiteSpace(functionName))
                {
                    functionName = BuildFunctionFallback(previousLabel, nextLabel);
                }
                cache[cacheKey] = functionName;
            }

            functionNode.Label = functionName;
        }
    }

    private async Task RenameAutoEventsAsync(
        LayoutGraph graph,
        Dictionary<(string SourceFunction, string TargetFunction), string?> cache,
        CancellationToken ct)
    {
        var autoEvents = graph.Nodes
            .Where(IsAutoEvent)
            .ToList();

        foreach (var eventNode in autoEvents)
        {
            ct.ThrowIfCancellationRequested();

            var incomingFunction = FindNearestNode(eventNode, searchIncoming: true, predicate: IsNamedFunction);
            var outgoingFunction = FindNearestNode(eventNode, searchIncoming: false, predicate: IsNamedFunction);

            // Events need a named function on both sides, unlike functions, which accept context
            // from one side.
            if (incomingFunction is null || outgoingFunction is null)
            {
                _logger.LogDebug("Skipping auto event {EventId} due to ambiguous or missing neighbouring functions",
                    eventNode.Id);
                continue;
            }

            var cacheKey = (SourceFunction: incomingFunction.Label ?? string.Empty, TargetFunction: outgoingFunction.Label ?? string.Empty);
            if (!cache.TryGetValue(cacheKey, out var eventName))
            {
                var generation = await GenerateEventNameAsync(incomingFunction.Label, outgoingFunction.Label, ct).ConfigureAwait(false);
                eventName = generation;
                if (string.IsNullOrWhiteSpace(eventName))
                {
                    // The event fallback uses only the downstream function's label.
                    eventName = BuildEventFallback(outgoingFunction.Label);
                }

                cache[cacheKey] = eventName;
            }

            eventNode.Label = eventName;
        }
    }

    /// <summary>
    /// Builds a prompt from whichever context lines are present and asks the model for a short
    /// function name. The result is normalised to one capitalised line, or null on failure so the
    /// caller falls back.
    /// </summary>
    private async Task<string?> GenerateFunctionNameAsync(string? previousContext, string? nextContext, CancellationToken ct)
    {
        var contextParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(previousContext))
        {
            contextParts.Add($"Предыдущее действие: \"{previousContext}\".");
        }

        if (!string.IsNullOrWhiteSpace(nextContext))
        {
            contextParts.Add($"Следующее действие: \"{nextContext}\".");
        }

        // The caller guarantees at least one non-blank context, so the prompt always carries some
        // context before the fixed instruction.
        var prompt = string.Join(" ", contextParts);
        prompt += " Придумай название функции (2-4 слова) между этими действиями, отражающее суть процесса в этом месте.";

        try
        {
            var response = await _llmService.Complete(
                prompt,
                "Ты искусственный интеллект, который помогает придумывать названия функций. Если контекст недостаточно информативен, придумай что-то подходящее.",
                cancellationToken: ct).ConfigureAwait(false);
            return NormalizeTitle(response);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it stops the whole enrichment instead of being turned
            // into a fallback name.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is logged with the full prompt and reported as null.
            _logger.LogWarning(ex, "Failed to generate function name for context {Context}", prompt);
            return null;
        }
    }

    private async Task<string?> GenerateEventNameAsync(string? sourceFunction, string? targetFunction, CancellationToken ct)
    {
        // Defaults stand in for missing labels so the prompt never contains an empty quoted name.
        sourceFunction ??= "предыдущая функция";
        targetFunction ??= "следующая функция";

        var prompt = $"Между функциями \"{sourceFunction}\" и \"{targetFunction}\" происходит промежуточное событие. " +
                     "Придумай название события (2-4 слова), что происходит.";

        try
        {
            var response = await _llmService.Complete(
                prompt,
                "Ты эксперт моделирования процессов EPC. Названия должны быть понятными для пользователей, краткие и информативные.",
                cancellationToken: ct).ConfigureAwait(false);
            return NormalizeTitle(response);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to generate event name for transition {From} -> {To}",
                sourceFunction, targetFunction);
            return null;
        }
    }

    /// <summary>
    /// Prefers the next label, then the previous one, then a fixed generic name; with both present
    /// only the next label is used.
    /// </summary>
    private static string BuildFunctionFallback(string? previousLabel, string? nextLabel)
    {
        if (!string.IsNullOrWhiteSpace(nextLabel))
        {
            return $"Подготовка к {nextLabel}";
        }

        if (!string.IsNullOrWhiteSpace(previousLabel))
        {
            return $"Завершение после {previousLabel}";
        }

        return "Промежуточная функция";
    }

    private static string BuildEventFallback(string? targetFunction)
    {
        targetFunction = string.IsNullOrWhiteSpace(targetFunction)
            ? "следующая функция"
            : targetFunction;

        return $"Событие: {targetFunction}";
    }

    /// <summary>
    /// Thin wrapper over FindNearestNode that returns just the found node's label.
    /// </summary>
    private string? FindNearestLabel(LayoutNode startNode, bool searchIncoming, Func<LayoutNode, bool> predicate)
    {
        var node = FindNearestNode(startNode, searchIncoming, predicate);
        return node?.Label;
    }

    /// <summary>
    /// Breadth-first search outward from the start node's neighbours, not the start node itself. A
    /// matching node ends that branch. Gateways and placeholder nodes are walked through. If two
    /// different matches are reached, the result is null, so ambiguous context is treated like
    /// missing context.
    /// </summary>
    private LayoutNode? FindNearestNode(LayoutNode startNode, bool searchIncoming, Func<LayoutNode, bool> predicate)
    {
        // Ids are compared ignoring case, so nodes whose ids differ only in case are visited once.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var queue = new Queue<LayoutNode>();

        foreach (var neighbor in EnumerateNeighbors(startNode, searchIncoming))
        {
            queue.Enqueue(neighbor);
        }

        LayoutNode? match = null;
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            // Reconverging branches, such as two paths leaving one gateway and joining at another,
            // enqueue the same node twice; the second visit is dropped here.
            if (!visited.Add(current.Id))
            {
                continue;
            }

            if (predicate(current))
            {
                // The first match is kept and the search goes on to look for a competing one
                // instead of stopping.
                if (match is null)
                {
                    match = current;
                    continue;
                }

                if (!string.Equals(match.Id, current.Id, StringComparison.OrdinalIgnoreCase))
                {
                    // Ambiguous - multiple candidates
                    return null;
                }

                continue;
            }

            // Only transparent nodes expand the frontier; any other non-matching node ends that
            // branch.
            if (ShouldTraverseThrough(current))
            {
                foreach (var neighbor in EnumerateNeighbors(current, searchIncoming))
                {
                    queue.Enqueue(neighbor);
                }
            }
        }

        return match;
    }

    private IEnumerable<LayoutNode> EnumerateNeighbors(LayoutNode node, bool searchIncoming)
    {
        // Feedback edges and edges to dummy nodes are skipped in both directions, so loops back to
        // earlier steps do not supply context.
        if (!searchIncoming)
        {
            return node.OutgoingEdges
                .Where(e => !e.IsFeedback && !e.Target.IsDummy)
                .Select(e => e.Target);
        }

        return node.IncomingEdges
            .Where(e => !e.IsFeedback && !e.Source.IsDummy)
            .Select(e => e.Source);
    }

    /// <summary>
    /// Decides which nodes the search may pass through: the gateway types xor, and and or, plus
    /// placeholder events and placeholder activities. All other nodes stop the branch.
    /// </summary>
    private static bool ShouldTraverseThrough(LayoutNode node)
    {
        var type = node.BpmnElementType ?? string.Empty;
        if (type.Equals("xor", StringComparison.OrdinalIgnoreCase) ||
            type.Equals("and", StringComparison.OrdinalIgnoreCase) ||
            type.Equals("or", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (type.Equals("event", StringComparison.OrdinalIgnoreCase))
        {
            // Only traverse auto events (they are placeholders)
            return IsAutoEvent(node);
        }

        if (type.Equals("activity", StringComparison.OrdinalIgnoreCase))
        {
            return IsAutoFunction(node);
        }

        return false;
    }

    private static bool IsAutoEvent(LayoutNode node)
    {
        if (!string.Equals(node.BpmnElementType, "event", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var label = node.Label?.Trim();
        return string.Equals(label, AutoEventLabel, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsAutoFunction(LayoutNode node)
    {
        if (!string.Equals(node.BpmnElementType, "activity", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var label = node.Label?.Trim();
        return string.Equals(label, AutoFunctionLabel, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A named function is an activity whose label is non-blank and is not the placeholder.
    /// </summary>
    private static bool IsNamedFunction(LayoutNode node)
    {
        return string.Equals(node.BpmnElementType, "activity", StringComparison.OrdinalIgnoreCase)
               && !IsAutoFunction(node)
               && !string.IsNullOrWhiteSpace(node.Label);
    }

    private static bool IsNamedFunctionOrEvent(LayoutNode node)
    {
        if (IsNamedFunction(node))
        {
            return true;
        }

        // Events qualify on the same terms, so function naming can take context from real events
        // as well as real functions.
        return string.Equals(node.BpmnElementType, "event", StringComparison.OrdinalIgnoreCase)
               && !IsAutoEvent(node)
               && !string.IsNullOrWhiteSpace(node.Label);
    }

    /// <summary>
    /// Keeps the first non-blank line of the answer, stripped of spaces, quotes, guillemets, dots
    /// and exclamation marks at its ends. It then capitalises the first character and cuts the
    /// result to 80 characters. Example: "\n\"check order.\"\nmore" gives "Check order".
    /// </summary>
    private static string? NormalizeTitle(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = value
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim(' ', '"', '\'', '«', '»', '.', '!'))
            .FirstOrDefault(line => !string.IsNullOrWhiteSpace(line));

        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        normalized = char.ToUpper(normalized[0]) + normalized[1..];
        if (normalized.Length <= 80)
        {
            return normalized;
        }

        // Trim after truncation removes a trailing space left by the 80-character cut.
        return normalized[..80].Trim();
    }
}
