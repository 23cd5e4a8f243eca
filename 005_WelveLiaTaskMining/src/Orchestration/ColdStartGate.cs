namespace WelveLia.TaskMining.Orchestration;

/// <summary>
/// Пороги холодного старта: минимальное число событий, минимум активных рекордеров и
/// минимум событий на рекордер; значение, равное порогу, проходит.
/// </summary>
public sealed record ColdStartThresholds(long MinEvents, int MinActiveRecorders, long MinEventsPerRecorder)
{
    /// <summary>Минимальное число событий.</summary>
    public long MinEvents { get; init; } = MinEvents;

    /// <summary>Минимальное число активных рекордеров.</summary>
    public int MinActiveRecorders { get; init; } = MinActiveRecorders;

    /// <summary>Минимальное число событий на один рекордер.</summary>
    public long MinEventsPerRecorder { get; init; } = MinEventsPerRecorder;
}

/// <summary>
/// Факты для холодного старта: число событий и число активных рекордеров. События на
/// рекордер считаются в <see cref="ColdStartGate.Evaluate"/>.
/// </summary>
public sealed record ColdStartMetrics(long EventCount, int ActiveRecorders);

/// <summary>
/// Решение холодного старта: прошло ли условие и причина — при отказе с числом и порогом
/// первого несработавшего условия.
/// </summary>
public sealed record ColdStartDecision(bool Passed, string Reason);

/// <summary>
/// Условие готовности данных к первому запуску — чистая функция от метрик и порогов.
/// </summary>
public static class ColdStartGate
{
    /// <summary>
    /// Проверяет по порядку: число событий, число активных рекордеров и число событий на
    /// один рекордер. Возвращается первый отказ.
    /// </summary>
    public static ColdStartDecision Evaluate(ColdStartMetrics metrics, ColdStartThresholds thresholds)
    {
        // Порядок проверки: число событий, число рекордеров, события на рекордер.
        if (metrics.EventCount < thresholds.MinEvents)
        {
            // Checks stop at the first failure, so the reason names only one condition. Values
            // equal to a threshold pass because every comparison is strict.
            return new ColdStartDecision(
                false,
                "событий " + metrics.EventCount + " < порога " + thresholds.MinEvents);
        }
        if (metrics.ActiveRecorders < thresholds.MinActiveRecorders)
        {
            return new ColdStartDecision(
                false,
                "активных рекордеров " + metrics.ActiveRecorders + " < порога " + thresholds.MinActiveRecorders);
        }
        // События на рекордер, целочисленно; без рекордеров — ноль.
        var eventsPerRecorder = metrics.ActiveRecorders > 0
            ? metrics.EventCount / metrics.ActiveRecorders
            : 0;
        // Integer division truncates: 99 events over 10 recorders gives 9, which fails a threshold
        // of 10. Zero recorders reach this point only when MinActiveRecorders is at most 0. They
        // then count as 0 per recorder and fail any positive threshold.
        if (eventsPerRecorder < thresholds.MinEventsPerRecorder)
        {
            return new ColdStartDecision(
                false,
                "событий/рекордер " + eventsPerRecorder + " < порога " + thresholds.MinEventsPerRecorder);
        }

        return new ColdStartDecision(true, "данных достаточно");
    }
}
