using Microsoft.Extensions.Logging;
using WelveLia.Mining.Algorithms;

namespace WelveLia.AI.Services.Discovery.Modules;

/// <summary>
/// Discovery-модуль оценки уровня noise и базовой статистики журнала событий перед discovery.
/// </summary>
/// <remarks>
/// Реагирует на сигнал <c>EventLogUploaded</c> и кладёт вычисленную статистику в контекст:
/// оценку шума в <c>mining.noiseEstimate</c>, полный объект
/// <see cref="WelveLia.Mining.Models.LogStatistics"/> в <c>mining.logStatistics</c> и
/// эмитит <c>EventLogPrepared</c>. Ничего не удаляет из журнала, только измеряет его качество.
/// </remarks>
public sealed class NoiseFilteringModule : IDiscoveryModule
{
    private readonly ILogger<NoiseFilteringModule> _logger;

    /// <summary>Создаёт новый модуль оценки шума и статистики журнала.</summary>
    /// <param name="logger">Логгер, в который пишется итоговая статистика лога.</param>
    public NoiseFilteringModule(ILogger<NoiseFilteringModule> logger)
    {
        _logger = logger;
    }

    /// <summary>Человекочитаемое имя модуля в каталоге.</summary>
    public string Name => "NoiseFiltering";

    /// <summary>Краткий смысл модуля для wizard-предпросмотра и реестра.</summary>
    public string Purpose => "Оценить уровень шума и статистику журнала перед discovery";

    /// <summary>Реагирует на <c>EventLogUploaded</c>.</summary>
    public IReadOnlyList<string> ReactsTo => ["EventLogUploaded"];

    /// <summary>Эмитит <c>EventLogPrepared</c>.</summary>
    public IReadOnlyList<string> Produces => ["EventLogPrepared"];

    /// <summary>
    /// Считает оценку шума и базовые статистики (количество трейсов/активностей/вариантов)
    /// по журналу событий из контекста.
    /// </summary>
    /// <param name="signal">Сигнал <c>EventLogUploaded</c>.</param>
    /// <param name="context">Разделяемый контекст; статистика попадает в него.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Один сигнал <c>EventLogPrepared</c>.</returns>
    public Task<IReadOnlyList<Signal>> ProcessAsync(
        Signal signal,
        DiscoveryContext context,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked once, before the calculation. The calculator itself is not given
        // the token.
        cancellationToken.ThrowIfCancellationRequested();

        // A missing trace list becomes an empty one. Statistics are then computed for an empty log
        // and EventLogPrepared is still emitted, instead of the step throwing.
        var traces = context.Get<IReadOnlyList<WelveLia.Mining.Models.EventTrace>>("mining.traces")
                     ?? Array.Empty<WelveLia.Mining.Models.EventTrace>();

        var statistics = new LogStatisticsCalculator().Calculate(traces);

        // The noise estimate is stored on its own as well as inside the statistics object, so
        // readers of either key find it.
        context.Set("mining.noiseEstimate", statistics.NoiseEstimate);
        context.Set("mining.logStatistics", statistics);
        // P1 renders the noise fraction as a percentage with one decimal, so 0.034 is logged as
        // 3.4 percent.
        _logger.LogInformation(
            "Статистика лога: {Traces} трейсов, {Activities} активностей, {Variants} вариантов, шум={Noise:P1}",
            statistics.TotalTraces,
            statistics.UniqueActivities,
            statistics.VariantsCount,
            statistics.NoiseEstimate);

        // Nothing here awaits, so the result is wrapped in an already completed task.
        return Task.FromResult<IReadOnlyList<Signal>>([Signal.Create("EventLogPrepared", context.Id)]);
    }
}
