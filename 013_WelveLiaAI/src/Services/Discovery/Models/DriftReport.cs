namespace WelveLia.AI.Services.Discovery.Models;

/// <summary>
/// Результат сравнения реального процесса с утверждённой моделью (conformance check).
/// </summary>
/// <param name="IsBaseline">Истина, если исторического эталона для сравнения ещё нет (первый запуск).</param>
/// <param name="StructuralDriftScore">Доля вариантов реального процесса, отсутствующих в модели (0..1).</param>
/// <param name="FrequencyDriftScore">Доля событий, пришедших по маршруту, не заданному в модели (0..1).</param>
/// <param name="PerformanceDriftScore">Доля серьёзного замедления шагов (нормированное отношение, 0..1).</param>
/// <param name="NewVariants">Новые варианты исполнения процесса, которых не было в модели.</param>
/// <param name="RemovedVariants">Варианты, ожидаемые моделью, но никогда не встречавшиеся в реальных данных.</param>
/// <param name="DurationChanges">Шаги с заметно увеличившейся длительностью.</param>
public sealed record DriftReport(
    bool IsBaseline,
    double StructuralDriftScore,
    double FrequencyDriftScore,
    double PerformanceDriftScore,
    IReadOnlyList<string> NewVariants,
    IReadOnlyList<string> RemovedVariants,
    IReadOnlyList<DurationChange> DurationChanges);

/// <summary>
/// Шаг бизнес-процесса, у которого выросла длительность по сравнению с эталоном.
/// </summary>
/// <param name="StepName">Имя активности.</param>
/// <param name="OldDuration">Эталонное среднее время выполнения.</param>
/// <param name="NewDuration">Реальное среднее время выполнения.</param>
/// <param name="RelativeChange">Относительное изменение (0.2 означает замедление на 20%).</param>
public sealed record DurationChange(
    string StepName,
    TimeSpan OldDuration,
    TimeSpan NewDuration,
    double RelativeChange);
