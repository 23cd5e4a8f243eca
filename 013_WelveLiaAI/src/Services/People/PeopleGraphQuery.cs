using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.People;

/// <summary>Параметры запроса к графу связей людей.</summary>
/// <param name="From">Начало диапазона событий по МСК-календарным дням на границе ingest; границы включительные.</param>
/// <param name="To">Конец диапазона событий (включительно).</param>
/// <param name="SourceSystems">Отфильтрованные event_log информсистемы в пределах snapshot инструмента; пусто означает отсутствие фильтра.</param>
/// <param name="Level">Уровень обобщения: Department, Role или Person.</param>
/// <param name="Metrics">Запрошенные метрики; пусто означает полный набор.</param>
/// <param name="IncludeUnresolved">Если false, UncertainPerformer исключается из обработки и edge-ов.</param>
/// <param name="Anonymize">Если true, ключи Person хешируются.</param>
/// <param name="Activities">Опциональный whitelist видов работ; пусто означает отсутствие фильтра.</param>
/// <param name="CaseId">Необязательное ограничение одним кейсом.</param>
public sealed record PeopleGraphQuery(
    DateTime From,
    DateTime To,
    IReadOnlyCollection<string> SourceSystems,
    GraphAggregationLevel Level,
    IReadOnlyCollection<GraphMetric> Metrics,
    bool IncludeUnresolved,
    bool Anonymize,
    IReadOnlyCollection<string>? Activities = null,
    string? CaseId = null);
