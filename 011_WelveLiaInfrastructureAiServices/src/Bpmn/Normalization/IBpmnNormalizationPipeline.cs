/*
 * Runs a fixed, ordered list of normalization rules over one layout graph. All rules share a
 * single context, and the pipeline checks for cancellation before each rule. It returns the
 * context's log entries as a report.
 */
using System.Threading;
using Microsoft.Extensions.Logging;
using WelveLia.Infrastructure.Ai.Models.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Bpmn.Normalization;

public sealed class BpmnNormalizationPipeline
{
    private readonly IReadOnlyCollection<IBpmnNormalizationRule> _rules;
    private readonly ILogger? _logger;

    public BpmnNormalizationPipeline(IEnumerable<IBpmnNormalizationRule> rules, ILogger? logger = null)
    {
        // The rules are copied once, so later changes to the source sequence don't change what
        // runs.
        _rules = rules.ToArray();
        _logger = logger;
    }

    /// <summary>
    /// Rules run in exactly this order. Each one sees the graph as the rules before it left it.
    /// </summary>
    public static BpmnNormalizationPipeline CreateDefault(ILogger? logger = null, IBoundaryEventNamingService? eventNamingService = null) =>
        new(new IBpmnNormalizationRule[]
        {
            new ValidateConnectionDirectionRule(),
            new RemoveInvalidConnectionsRule(),
            new FixCrossPoolConnectionTypesRule(),
            new RemoveDegenerateGatewaysRule(),
            new EnsureStartEndEventsRule(eventNamingService),
            new RemoveIsolatedNodesRule(),
            new RemoveSmallDisconnectedComponentsRule(),
            new DuplicateSharedArtifactsRule()
        }, logger);

    public BpmnNormalizationReport Normalize(LayoutGraph graph, CancellationToken cancellationToken)
    {
        var context = new BpmnNormalizationContext(graph, _logger);

        foreach (var rule in _rules)
        {
            cancellationToken.ThrowIfCancellationRequested();
            _logger?.LogInformation("Executing BPMN normalization rule: {Rule}", rule.Name);
            rule.Apply(context, cancellationToken);
        }

        // The report exposes the entries the rules logged through the shared context.
        return new BpmnNormalizationReport(context.LogEntries);
    }
}

public sealed record BpmnNormalizationReport(IList<BpmnNormalizationLogEntry> Entries);
