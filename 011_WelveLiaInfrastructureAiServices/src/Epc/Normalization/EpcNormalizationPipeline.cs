using Microsoft.Extensions.Logging;
using WelveLia.Infrastructure.Ai.Models.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Epc.Normalization;

/// <summary>
/// Pipeline для нормализации EPC графа
/// </summary>
/// <remarks>
/// Выполняет последовательное применение правил нормализации EPC графа для обеспечения
/// корректной структуры диаграммы в соответствии с методологией EPC.
/// </remarks>
public sealed class EpcNormalizationPipeline
{
    private readonly IReadOnlyCollection<IEpcNormalizationRule> _rules;
    private readonly ILogger? _logger;

    /// <summary>
    /// Создает новый экземпляр pipeline нормализации
    /// </summary>
    /// <param name="rules">Список правил нормализации для применения</param>
    /// <param name="logger">Опциональный логгер</param>
    public EpcNormalizationPipeline(
        IEnumerable<IEpcNormalizationRule> rules,
        ILogger? logger = null)
    {
        // The rules are copied into an array once, so later changes to the passed sequence do not
        // affect this pipeline. The order given here is the order in which the rules run.
        _rules = rules.ToArray();
        _logger = logger;
    }

    /// <summary>
    /// Создает pipeline с набором правил по умолчанию
    /// </summary>
    /// <param name="logger">Опциональный логгер</param>
    /// <returns>Настроенный pipeline с правилами по умолчанию</returns>
    public static EpcNormalizationPipeline CreateDefault(ILogger? logger = null)
    {
        // Each rule works on the graph as the rules before it left it, so reordering this array
        // can change the result.
        var rules = new IEpcNormalizationRule[]
        {
            new EnsureBoundaryEventsRule(),
            new EnsureEventFunctionAlternationRule(),
            new EnsureSingleFlowForEventsAndFunctionsRule(),
            new EnsureGatewayCardinalityRule(),
            new EnsureGatewayElementConsistencyRule(),
            new EnsureCorrectGatewayConnectionsRule(),
            new EnsureGatewayPairingRule(),
        };

        return new EpcNormalizationPipeline(rules, logger);
    }

    /// <summary>
    /// Применить все правила нормализации к графу
    /// </summary>
    /// <param name="graph">Граф для нормализации</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Отчет о нормализации</returns>
    public EpcNormalizationReport Normalize(LayoutGraph graph, CancellationToken cancellationToken)
    {
        // All rules share one context, so log entries build up across rules in the order the rules
        // run.
        var context = new EpcNormalizationContext(graph, _logger);

        foreach (var rule in _rules)
        {
            // Cancellation is checked only between rules. Changes from rules that already ran stay
            // in the graph; a running rule stops only if it checks the token itself.
            cancellationToken.ThrowIfCancellationRequested();

            _logger?.LogInformation("Executing EPC normalization rule: {Rule}", rule.Name);
            rule.Apply(context, cancellationToken);
        }

        return new EpcNormalizationReport(context.LogEntries);
    }
}

/// <summary>
/// Отчет о выполнении нормализации
/// </summary>
public sealed record EpcNormalizationReport(IList<EpcNormalizationLogEntry> Entries);
