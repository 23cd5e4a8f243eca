namespace WelveLia.AI.Services.Metrics;

/// <summary>
/// Спецификация, скомпилированная в ClickHouse-SQL (<see cref="ClickHouseMetricCompiler"/>): только агрегат по
/// <c>ocel_events</c>, без трейсов — тот же контракт, что <c>BuildTimeModeResolutionSql</c>.
/// Строки результата — <c>{ dimension_key, metric_value }</c>; для разреза без измерения
/// (например, значение KPI без сравнения) сервис берёт первую строку и игнорирует ключ.
/// </summary>
public sealed record CompiledMetricQuery(
    string Sql,
    IReadOnlyDictionary<string, object?> Parameters);
