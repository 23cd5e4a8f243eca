namespace WelveLia.AI.Services.Graph;

/// <summary>
/// Счётчики OCEL-материализации одной задачи загрузки — сколько событий, связей и объектов
/// реально осталось в витрине после записи и вывода объектов из связей.
/// </summary>
/// <param name="Events">Уникальных <c>observed_events</c> задачи.</param>
/// <param name="EventObjects">Связей <c>ocel_event_objects</c>.</param>
/// <param name="Objects">
/// Фактический состав <c>ocel_objects</c> задачи (<see cref="OcelAggregateFacts.Objects"/>),
/// а не прямой <c>count()</c> таблицы: в <c>ocel_objects</c> сырьё процесса и производные
/// объекты — общий для компаний набор, и прямой <c>count()</c> считал бы чужие строки как
/// свои.
/// </param>
/// <param name="Relations">Распакованных <c>ocel_relations</c> (циклы уже схлопнуты).</param>
public readonly record struct OcelMaterializationCounts(
    int Events,
    int EventObjects,
    int Objects,
    int Relations);
