using static WelveLia.Mining.Algorithms.ScenarioUncertainty;
using WelveLia.Mining.Models.WhatIf;

namespace WelveLia.AI.Services.Intelligence.Scenario;

/// <summary>
/// Механика («как в симуляции»), применённая к контракту ответа:
/// НЕ ИИ-группа, НЕ на LLM-
/// границе. Имена из ПРОЕЦИРОВАННЫХ логов с полей AI-слоя; Mining НЕ чинится.
/// </summary>
public sealed record ScenarioMechanics(
    WhatIfMetrics Baseline,
    WhatIfMetrics Projected,
    double LeadTimeMedianDeltaHours,
    Band LeadTimeDeltaBand,
    int SlaBreachDelta);

/// <summary>
/// Поведенческий слот модели (Stochastic Survival Worldview) — ВТОРАЯ
/// противоположность «смоделированный факт». Не рассчитывается инструментами:
/// обоснование + предположения интерпретатора. Ставка сбора из
/// OD-матрицы РЕАЛИЗУЮЩИХ трасс (возврат блокированного кейса оставляет ВТОРУЮ
/// реализующую трассу — ReworkCatch): переход в сценарии — предположение.
/// </summary>
public sealed record ScenarioBehavior(
    bool IsAssumption,
    double ReworkReturnRateBaseline,
    double ReworkReturnRateScenario,
    string Note)
{
    /// <summary>
    /// Neutral value with IsAssumption false and both rework return rates zero. It is a static
    /// property initialised once, so every caller shares the same instance.
    /// </summary>
    public static ScenarioBehavior None { get; } =
        new ScenarioBehavior(false, 0, 0, "");
}
