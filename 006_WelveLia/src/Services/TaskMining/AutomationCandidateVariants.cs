using WelveLia.Application.Exceptions;
using WelveLia.Services.TaskMining.Dtos;
using WelveLia.TaskMining.Read.Dtos;

namespace WelveLia.Services.TaskMining;

internal static class AutomationCandidateVariants
{
    // Разделитель шагов в ключе последовательности.
    private const char SequenceSeparator = '\0';

    /// <summary>
    /// Объединяет варианты выполнения: одинаковые последовательности шагов схлопываются в одну,
    /// их повторности суммируются. Варианты сортируются по убыванию повторности, чтобы «основным»
    /// (первый в списке) всегда оставался самый распространенный сценарий.
    /// Если ни одного непустого варианта нет, но у задачи есть агрегированный поток - он
    /// возвращается как единственный вариант.
    /// </summary>
    public static IReadOnlyList<AutomationCandidateVariant> Merge(
        IReadOnlyList<VariantSequenceDto> variantSequences,
        IReadOnlyList<string>? fallbackFlow)
    {
        // Null input is treated as empty, and empty sequences are dropped. Identical sequences
        // keep the first one's steps and sum their repetitions, e.g. [A,B]×3, [A,B]×2, [C]×4 gives
        // [A,B]×5 then [C]×4. Ties are ordered by key so the result is stable.
        var merged = (variantSequences ?? Array.Empty<VariantSequenceDto>())
            .Where(variant => variant.Sequence.Count > 0)
            .GroupBy(variant => KeyOf(variant.Sequence), StringComparer.Ordinal)
            .Select(group => new AutomationCandidateVariant(
                group.First().Sequence,
                group.Sum(variant => variant.RepetitionTotal)))
            .OrderByDescending(variant => variant.Repetitions)
            .ThenBy(variant => KeyOf(variant.Sequence), StringComparer.Ordinal)
            .ToList();

        if (merged.Count > 0)
        {
            return merged;
        }

        // Used only when no non-empty variant remains; the fallback flow counts as one repetition.
        return fallbackFlow is { Count: > 0 } ? [new AutomationCandidateVariant(fallbackFlow, 1)] : Array.Empty<AutomationCandidateVariant>();
    }

    /// <summary>
    /// Сужает snapshot до выбранных вариантов выполнения: в нем остаются только выбранные
    /// варианты, а поток заменяется шагами этих вариантов.
    /// </summary>
    public static AutomationCandidateSnapshot Select(
        AutomationCandidateSnapshot snapshot,
        IReadOnlyList<IReadOnlyList<string>> selectedSequences)
    {
        // With no selection the snapshot is returned unchanged, not emptied.
        if (selectedSequences is null || selectedSequences.Count == 0)
        {
            return snapshot;
        }

        var choosen = Choose(snapshot.GraphVariants ?? Array.Empty<AutomationCandidateVariant>(), selectedSequences);

        return snapshot with
        {
            GraphVariants = choosen,
            Flow = StepsOf(choosen),
        };
    }

    /// <summary>Выбирает варианты, чьи последовательности шагов совпали с selectedSequences.</summary>
    public static IReadOnlyList<AutomationCandidateVariant> Choose(
        IReadOnlyList<AutomationCandidateVariant> available,
        IReadOnlyList<IReadOnlyList<string>> selectedSequences)
    {
        // Duplicate selections collapse. If any selected key is unknown, the whole request fails.
        // The result keeps the order of available, not the order of the selection.
        var availableKeys = available.Select(variant => KeyOf(variant.Sequence)).ToHashSet(StringComparer.Ordinal);
        var selectedKeys = selectedSequences.Select(KeyOf).ToHashSet(StringComparer.Ordinal);

        if (selectedKeys.Any(key => !availableKeys.Contains(key)))
        {
            throw new BadRequestException("Выбранный вариант выполнения не найден в текущих данных. Обновите страницу и выберите вариант заново.");
        }

        return available
            .Where(variant => selectedKeys.Contains(KeyOf(variant.Sequence)))
            .ToList();
    }

    private static IReadOnlyList<string> StepsOf(IReadOnlyList<AutomationCandidateVariant> variants)
    {
        // Union of steps in order of first appearance, e.g. [A,B] and [A,C] give A,B,C.
        return variants
            .SelectMany(variant => variant.Sequence)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// '\0' keeps [a,bc] and [ab,c] apart ("a\0bc" vs "ab\0c"), as long as no step name contains
    /// it.
    /// </summary>
    private static string KeyOf(IReadOnlyList<string> sequence)
        => string.Join(SequenceSeparator, sequence);
}
