/*
 * Returns the vocabulary's hashes in vocabulary order, leaving out each hash that has at least one
 * event whose process name contains an exclusion pattern. Patterns are the given names with emoji
 * stripped and trimmed, so names that are empty after that are ignored.
 */
using WelveLia.TaskMining.Engine.Preprocessing;

namespace WelveLia.TaskMining.Engine.Alphabet;

/// <summary>Vocabulary without events of processes whose name contains one of the given names, ignoring case.</summary>
public static class VocabularyFilter
{
    public static IReadOnlyList<string> Keep(Vocabulary vocabulary, PreprocessedEvents events,
        IReadOnlyList<string> excludeProcessNames, CancellationToken cancellationToken)
    {
        List<string> patterns = excludeProcessNames.Select(name => EmojiStripper.Strip(name).Trim()).Where(name => name.Length > 0).ToList();
        cancellationToken.ThrowIfCancellationRequested();
        HashSet<string> dropped = new(StringComparer.Ordinal);
        // With no usable patterns nothing is dropped, and every vocabulary hash is kept.
        if (patterns.Count > 0)
        {
            // Matching runs once per distinct process name and is indexed by its code, so the
            // per-event loop below only looks the result up.
            bool[] match = events.ProcessName.Values.Select(
                processName => patterns.Any(pattern => processName.Contains(pattern, StringComparison.OrdinalIgnoreCase))).ToArray();
            for (int position = 0; position < events.Count; position++)
            {
                DistinctRows.CheckCancellation(position, cancellationToken);
                // One matching event is enough to drop a hash, even if its other events belong to
                // kept processes.
                if (match[events.ProcessName.CodeAt(position)]) dropped.Add(events.EventHash[position]);
            }
        }
        List<string> hashes = [];
        for (int code = 0; code < vocabulary.UniqueHash.Count; code++)
        {
            DistinctRows.CheckCancellation(code, cancellationToken);
            string hash = vocabulary.UniqueHash[code];
            if (!dropped.Contains(hash)) hashes.Add(hash);
        }
        return hashes;
    }
}
