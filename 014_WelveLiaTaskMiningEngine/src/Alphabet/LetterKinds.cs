namespace WelveLia.TaskMining.Engine.Alphabet;

/// <summary>Kinds of alphabet letters: a name; letters by a role without a name; letters without a name.</summary>
/// <remarks>
/// <para>
/// Named — most of the letter's weight comes from events that have a signature.
/// </para>
/// <para>Generic — most of the weight comes from events with a role but no signature; the letter is labelled by its heaviest role.</para>
/// <para>Mute — most of the weight comes from events with neither a signature nor a role other than the background.</para>
/// </remarks>
public static class LetterKinds
{
    public const string Named = "именованная";
    public const string Generic = "без подписи";
    public const string Mute = "фоновая";

    internal static (IReadOnlyDictionary<int, string> kinds, IReadOnlyDictionary<int, string> masks) Of(
        IReadOnlyList<int> labels, IReadOnlyList<double> weights,
        IReadOnlyList<string> signatures, IReadOnlyList<string> roles,
        CancellationToken cancellationToken = default)
    {
        // Entries beyond the shortest list are ignored.
        int n = Math.Min(Math.Min(labels.Count, weights.Count), Math.Min(signatures.Count, roles.Count));
        Dictionary<int, Dictionary<string, double>> sums = [];
        Dictionary<int, Dictionary<string, double>> masks = [];
        for (int position = 0; position < n; position++)
        {
            Engine.Preprocessing.DistinctRows.CheckCancellation(position, cancellationToken);
            int label = labels[position]; if (label < 0) continue;
            string role = roles[position];
            // A signature decides the kind first; an empty role or the background role makes the
            // event Mute.
            string kind = signatures[position].Length > 0 ? Named : role.Length > 0 && !string.Equals(role, "фон", StringComparison.Ordinal) ? Generic : Mute;
            Add(sums, label, kind, weights[position]);
            // Roles are tallied only from Generic events, and they name the letter.
            if (string.Equals(kind, Generic, StringComparison.Ordinal)) Add(masks, label, role, weights[position]);
        }
        Dictionary<int, string> kinds = new(), labelled = new();
        foreach (var (letter, work) in sums)
        {
            string heaviest = Heaviest(work);
            kinds[letter] = heaviest;
            // Roles are reported only for letters whose heaviest kind is Generic.
            if (string.Equals(heaviest, Generic, StringComparison.Ordinal) && masks.TryGetValue(letter, out var byMask)) labelled[letter] = Heaviest(byMask);
        }
        return (kinds, labelled);
    }

    /// <summary>Adds the weight to the tally of the name within the letter.</summary>
    private static void Add(Dictionary<int, Dictionary<string, double>> sums, int letter, string name, double weight)
    {
        if (!sums.TryGetValue(letter, out var work)) sums[letter] = work = new(StringComparer.Ordinal);
        work[name] = work.GetValueOrDefault(name) + weight;
    }

    private static string Heaviest(Dictionary<string, double> work)
    {
        string best = ""; double bestWeight = double.NegativeInfinity;
        // On equal weight the name with the larger ordinal wins, so the result does not depend on
        // dictionary order. An empty tally gives "".
        foreach (var (name, weight) in work) if (weight > bestWeight || weight == bestWeight && string.CompareOrdinal(name, best) > 0) { best = name; bestWeight = weight; }
        return best;
    }
}
