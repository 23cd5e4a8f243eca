namespace WelveLia.AI.Services.Intelligence.Scenario;

/// <summary>
/// Шаг плана сценария «как если бы»: ДОБАВИТЬ («Вывод ЭОМ → Запуск 1-й смены» с 5 шагами согласования
/// и catch-rate) или ИСКЛЮЧИТЬ («митинг не проводили»). Что именно и как применяется — детерминированно
/// в ScenarioEngine; LLM только заполняет план (LLM → тип операции никогда).
/// </summary>
public abstract record ScenarioStep;

/// <summary>
/// Один вставляемый шаг. Длительности — в ЧАСАХ до/внутри FlowValueUnit (конвертация одна, в движке).
/// CatchRate (0..1) — доля итераций с доработкой: после шага с вероятностью CatchRate выполняется
/// петля ReworkLoopActivity (тот самый «Заполнение маршрутной карты» из примера), затем движение
/// возвращается к этому шагу. Без CatchRate для ветвления используется эмпирическая доля ветви
/// ReworkLoopActivity из следа вставки; укажите явно, если данных по ветви нет или нужен сценарий.
/// </summary>
public sealed record NewStep(
    string Name,
    double DurationMinHours,
    double DurationModeHours,
    double DurationMaxHours,
    double? CatchRate = null,
    string? ReworkLoopActivity = null);

/// <summary>Вставка новой последовательности шагов в переход From→To хотя бы одной трассы.</summary>
public sealed record InsertSequenceStep(
    string FromActivity,
    string ToActivity,
    IReadOnlyList<NewStep> NewSteps,
    DateTime? FromDateUtc = null) : ScenarioStep;

/// <summary>«Активность не проводилась»: ремап NULL + пересшивка трасс (узел удаляется).</summary>
public sealed record ExcludeActivityStep(string Activity) : ScenarioStep;
