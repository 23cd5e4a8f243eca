using Microsoft.Extensions.AI;
using WelveLia.AI.Models.Interaction;
using WelveLia.AI.Models.Telemetry;

namespace WelveLia.AI.Services.ProcessDescriptions;

public sealed class ProcessDescriptionOptions
{
    /// <summary>
    /// With the defaults, input plus output (18000 tokens) fits well within the 128000-token
    /// context window.
    /// </summary>
    public int InputTokenBudget { get; set; } = 12000;
    public int OutputTokenBudget { get; set; } = 6000;
    public int ContextWindowTokens { get; set; } = 128000;
    public int MaxResponseCharacters { get; set; } = 100000;
    public int MaxParallelFragments { get; set; } = 4;
    public int TimeoutSeconds { get; set; } = 240;
}

/// <summary>
/// Где фрагмент стоит в серии фрагментов описания.
/// </summary>
internal readonly record struct FragmentPosition(int Number, int Count)
{
    /// <summary>
    /// Позиция следующего фрагмента серии; общее число фрагментов при необходимости растёт.
    /// </summary>
    public FragmentPosition Continuation() => new(Number + 1, Math.Max(Count, Number + 1));

    /// <summary>
    /// Every fragment after the first is told the model-wide sections are already covered, so those
    /// sections must come in fragment 1. Number 0 or below is worded as the first fragment. With
    /// Continuation, (4,4) becomes (5,5), while (2,4) becomes (3,4).
    /// </summary>
    public string Describe() => Number > 1
        ? $"This is fragment {Number} of {Count}; earlier fragments already covered the model-wide sections."
        : $"This is fragment {Number} of {Count} and the first fragment of this model.";
}

/// <summary>
/// Какие секции сообщение обязано содержать и какие ему разрешены.
/// </summary>
internal sealed record SectionContract(
    IReadOnlySet<int> Required,
    IReadOnlySet<int> Allowed)
{
    /// <summary>
    /// Контракт для ответа на вопрос: требуется и разрешена только секция 1.
    /// </summary>
    public static SectionContract Answer { get; } = new(
        new HashSet<int> { 1 },
        new HashSet<int> { 1 });
}

/// <summary>
/// Секция описания процесса.
/// </summary>
public sealed record DescriptionSection(int Number, string Title, string Text);
