using Microsoft.Extensions.Logging;
using WelveLia.Mining.Algorithms;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Discovery.Modules;

/// <summary>
/// Модуль анализа полноты журнала: обнаруживает усечённые/цензурированные кейсы на границах
/// окна и записывает отчёт в <see cref="DiscoveryContext"/>. Подписан на сигнал
/// <c>MiningCompleted</c> и не реагирует ни на какие другие.
/// </summary>
public sealed class CompletenessAnalysisModule : IDiscoveryModule
{
    private readonly CaseCompletenessAnalyzer analyzer;

    /// <summary>Создаёт модуль с анализатором полноты кейсов.</summary>
    /// <param name="analyzer">Анализатор полноты кейсов.</param>
    public CompletenessAnalysisModule(CaseCompletenessAnalyzer analyzer) => this.analyzer = analyzer;

    /// <summary>Уникальное имя модуля в графе.</summary>
    public string Name => "CompletenessAnalysis";

    /// <summary>Назначение модуля.</summary>
    public string Purpose => "Детекция усечённых/цензурированных кейсов на границах окна журнала";

    /// <summary>Реагирует на сигнал завершения mining.</summary>
    public IReadOnlyList<string> ReactsTo => ["MiningCompleted"];

    /// <summary>Уведомления не порождает — результат попадает в <see cref="DiscoveryContext"/>.</summary>
    public IReadOnlyList<string> Produces => [];

    /// <summary>
    /// Выполняет анализ полноты по трейсам прогона и записывает результат в разделяемое
    /// состояние. Если трейсов нет, анализ пропускается.
    /// </summary>
    /// <param name="signal">Входящий сигнал (не используется).</param>
    /// <param name="context">Контекст прогона, содержащий <c>mining.traces</c>.</param>
    /// <param name="cancellationToken">Токен отмены (не используется).</param>
    /// <returns>Пустой список сигналов.</returns>
    public Task<IReadOnlyList<Signal>> ProcessAsync(Signal signal, DiscoveryContext context, CancellationToken cancellationToken)
    {
        // Null when no earlier step stored traces; handled the same as an empty list.
        var traces = context.Get<IReadOnlyList<EventTrace>>("mining.traces");

        if (traces == null || traces.Count == 0)
        {
            // No report is written here, so "completeness.report" stays absent. Readers of that
            // key must treat its absence as "not analysed".
            return Task.FromResult<IReadOnlyList<Signal>>([]);
        }

        var report = analyzer.Analyze(traces);

        // This key is the module's only output. Produces is empty, so nothing is triggered by it
        // and later steps must read the context.
        context.Set<CompletenessReport>("completeness.report", report);

        return Task.FromResult<IReadOnlyList<Signal>>([]);
    }
}
