/*
 * Pairs object instances from two sides whose display texts are equal, either verbatim or after
 * trimming and lowercasing, and gives each pair confidence 1.0. Side B is indexed by key first,
 * then side A is scanned in order. Each side B object id is matched at most once, so earlier A
 * candidates win.
 */
namespace WelveLia.AI.Services.EntityResolution;

public static class ExactObjectInstanceMatcher
{
    public static IReadOnlyList<ObjectInstanceMatch> Match(
        IReadOnlyList<ObjectInstanceCandidate> sideA, IReadOnlyList<ObjectInstanceCandidate> sideB,
        ResolutionStrategy strategy = ResolutionStrategy.Normalized)
    {
        // Only the two string-equality strategies are accepted; any other value throws before the
        // inputs are inspected, even when a side is empty.
        if (strategy is not ResolutionStrategy.Exact and not ResolutionStrategy.Normalized)
            throw new ArgumentException(
                $"ExactObjectInstanceMatcher поддерживает только Exact/Normalized; для {strategy} " +
                $"используй EmbeddingEntityResolutionService.ResolveObjectInstancesAsync.", nameof(strategy));

        if (sideA.Count == 0 || sideB.Count == 0)
            return [];

        Func<string, string> normalizer = strategy == ResolutionStrategy.Exact
            ? static text => text
            : Normalize;

        // Кандидаты side B индексируются по нормализованному отображаемому тексту; при нескольких кандидатах с одинаковым
        // отображаемым текстом берётся первый по порядку входной последовательности.
        var sideBByDisplayText = new Dictionary<string, ObjectInstanceCandidate>(StringComparer.Ordinal);
        foreach (var candidate in sideB)
        {
            var key = normalizer(candidate.DisplayText);
            sideBByDisplayText.TryAdd(key, candidate);
        }

        var usedSideB = new HashSet<string>(StringComparer.Ordinal);
        var matches = new List<ObjectInstanceMatch>();
        foreach (var candidateA in sideA)
        {
            var key = normalizer(candidateA.DisplayText);
            if (!sideBByDisplayText.TryGetValue(key, out var candidateB))
                continue;
            // Keyed by ObjectId: if A1 and A2 both normalize to "acme", only A1 pairs with that B
            // candidate and A2 is dropped.
            if (!usedSideB.Add(candidateB.ObjectId))
                continue;
            matches.Add(new ObjectInstanceMatch(
                candidateA.ObjectType, candidateA.ObjectId,
                candidateB.ObjectType, candidateB.ObjectId,
                Confidence: 1.0, strategy));
        }

        return matches;
    }

    private static string Normalize(string value) => value.Trim().ToLowerInvariant();
}
