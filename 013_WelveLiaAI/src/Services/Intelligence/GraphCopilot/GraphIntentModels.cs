using WelveLia.AI.Models.Intelligence;

namespace WelveLia.AI.Services.Intelligence.GraphCopilot;

/// <summary>Результат детерминированной валидации DTO копилота: интент + отброшенные части запроса.</summary>
/// <param name="Intent">Компиляция реплики пользователя в типизированные правки.</param>
/// <param name="Dropped">Части запроса, отброшенные валидацией (не попали в <paramref name="Intent"/>).</param>
public sealed record GraphIntentValidation(GraphIntent Intent, IReadOnlyList<string> Dropped);

/// <summary>Результат компиляции реплики: интент + применён ли + пояснение (для user-facing сообщения).</summary>
public sealed record GraphIntentResult(GraphIntent Intent, bool Understood, string? Reason);

/// <summary>DTO для structured-вывода копилота графа. Все поля — кандидаты; невозможные значения отбрасываются
/// детерминированной валидацией в <see cref="GraphFilterRegistry.Validate"/>.</summary>
public sealed class GraphIntentDto
{
    /// <summary>
    /// Every setting is nullable, and null means the model left it unchanged. Values stay raw model
    /// output until Validate filters them.
    /// </summary>
    public string? ColorBy { get; set; }
    public string? DurationStat { get; set; }
    public string? SlaStat { get; set; }
    public string? EdgeTimeStat { get; set; }
    public string? Layout { get; set; }
    /// <summary>
    /// Coverage is a percentage of volume, where 100 shows the whole process.
    /// </summary>
    public double? NodeCoverage { get; set; }
    public double? EdgeCoverage { get; set; }
    public bool? ShowHotOnly { get; set; }
    public bool? ShowLabels { get; set; }
    public string? Perspective { get; set; }
    public string? TimeFrom { get; set; }
    public string? TimeTo { get; set; }
    public string? PeriodScope { get; set; }
    public List<GraphAttributeFilterDto>? AttributeFilters { get; set; }
    public string? AttributeCombinator { get; set; }
    /// <summary>
    /// Narration and Rationale default to empty, so an omitted field yields "" rather than null.
    /// </summary>
    public string Narration { get; set; } = "";
    public string Rationale { get; set; } = "";
}

/// <summary>
/// This is one candidate attribute filter. Any part may be null, and Validate decides whether it
/// survives.
/// </summary>
public sealed class GraphAttributeFilterDto
{
    public string? Key { get; set; }
    public string? Op { get; set; }
    public List<string>? Values { get; set; }
    public string? Scope { get; set; }
}
