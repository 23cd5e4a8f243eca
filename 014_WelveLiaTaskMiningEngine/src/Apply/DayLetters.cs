/*
 * Assigns a letter to each kept event hash of a new log. Hashes found in the cache reuse their
 * cached letter, and the rest are matched by event keys against the model. Hashes with several
 * candidate letters are settled by comparing their embedding with the candidates' centroids. Only
 * these ambiguous unknown hashes are embedded: their vectors are ensured in the store through a
 * counting wrapper, then read back by hash. The result holds letters for all kept hashes in kept
 * order, the excluded set, the newly assigned letters, and how many texts reached the embedder.
 */
using WelveLia.TaskMining.Engine.Alphabet;
using WelveLia.TaskMining.Engine.Alphabet.Splitting;
using WelveLia.TaskMining.Engine.Events;
using WelveLia.TaskMining.Engine.Letters;
using WelveLia.TaskMining.Engine.Model;
using WelveLia.TaskMining.Engine.Preprocessing;
using WelveLia.TaskMining.Engine.Vectors;
using Microsoft.Extensions.AI;

namespace WelveLia.TaskMining.Engine.Apply;

/// <summary>
/// Назначение букв событиям новой выгрузки: по ключу, а при неоднозначности — по
/// вектору. Уже известные хэши берутся из кэша, векторы неоднозначных событий
/// встраиваются и затем читаются из хранилища.
/// </summary>
public static class DayLetters
{
    /// <summary>
    /// Stored for an unknown hash when the model offers no candidate letter for its keys.
    /// </summary>
    public const int NoLetter = -1;

    public static async Task<DayLetterAssignment> AssignAsync(
        EngineModel model,
        TokenizedLog log,
        PreprocessedEvents events,
        IReadOnlyDictionary<string, int> hashCache,
        IVectorStore store,
        IEmbeddingGenerator<string, Embedding<float>> generator,
        CancellationToken cancellationToken)
    {
        var vocabulary = log.Vocabulary;
        var kept = VocabularyFilter.Keep(vocabulary, events, model.ExcludedProcessNames, cancellationToken);
        var keptSet = kept.ToHashSet(StringComparer.Ordinal);
        var excludedHashes = new HashSet<string>(StringComparer.Ordinal);
        var textByHash = new Dictionary<string, string>(StringComparer.Ordinal);
        // Walks the whole vocabulary, so each hash either gets its text recorded or lands in the
        // excluded set; the text map later supplies embedding input for undecided hashes.
        for (var index = 0; index < vocabulary.UniqueHash.Count; index++)
        {
            DistinctRows.CheckCancellation(index, cancellationToken);
            var hash = vocabulary.UniqueHash[index];
            if (keptSet.Contains(hash))
            {
                textByHash[hash] = vocabulary.EventText[index];
            }
            else
            {
                excludedHashes.Add(hash);
            }
        }
        // Cached hashes skip both key matching and embedding; positions in this list index the
        // assigned array.
        var unknownHashes = kept.Where(hash => !hashCache.ContainsKey(hash)).ToList();
        var assigned = new int[unknownHashes.Count];
        var embeddedCount = 0;

        if (unknownHashes.Count > 0)
        {
            // Fills assigned for every unknown hash and returns only those with more than one
            // candidate; for them the first candidate is a provisional letter that the vector step
            // may replace.
            var undecided = AssignByKeys(model, events, unknownHashes, assigned, cancellationToken);
            if (undecided.Count > 0)
            {
                // Position refers to unknownHashes, so this list is aligned with undecided: the
                // i-th hash belongs to the i-th undecided event, which ChooseNearestParts relies
                // on.
                var hashes = undecided.Select(choice => unknownHashes[choice.Position]).ToList();
                // Counts only the texts that reach the generator during this call; disposing the
                // wrapper leaves the caller's generator open.
                using var countingGenerator = new CountingEmbeddingGenerator(generator);
                await VocabularyEmbedder.EnsureVectorsAsync(
                    new Vocabulary(
                        StringColumn.FromRows(hashes),
                        StringColumn.FromRows(hashes.Select(hash => textByHash[hash]).ToList())),
                    store,
                    countingGenerator,
                    model.EmbedBatchSize,
                    cancellationToken);
                embeddedCount = countingGenerator.SentCount;
                // Vectors are read from the store after EnsureVectorsAsync has run, keyed by hash.
                var vectorByHash = await VectorReads.RequireAsync(store, hashes, cancellationToken);
                ChooseNearestParts(model, undecided, hashes, vectorByHash, assigned, cancellationToken);
            }
        }

        // Insertion order follows unknownHashes, which keeps the order of kept.
        var lettersByHash = new OrderedDictionary<string, int>(StringComparer.Ordinal);
        for (var position = 0; position < unknownHashes.Count; position++)
        {
            lettersByHash[unknownHashes[position]] = assigned[position];
        }
        var letters = new OrderedDictionary<string, int>(StringComparer.Ordinal);
        foreach (var hash in kept)
        {
            // Every kept hash is either in the cache or in unknownHashes, so the lookup in
            // lettersByHash finds each remaining hash.
            letters[hash] = hashCache.TryGetValue(hash, out var cached) ? cached : lettersByHash[hash];
        }
        return new DayLetterAssignment(letters, excludedHashes, lettersByHash, embeddedCount);
    }

    private static List<UndecidedEvent> AssignByKeys(
        EngineModel model,
        PreprocessedEvents events,
        IReadOnlyList<string> hashes,
        int[] assigned,
        CancellationToken cancellationToken)
    {
        var keys = EventKeyIndex.Build(events, cancellationToken);
        var lettersByKey = new KeyedLetters(model.LettersByKey);
        var undecided = new List<UndecidedEvent>();
        for (var position = 0; position < hashes.Count; position++)
        {
            DistinctRows.CheckCancellation(position, cancellationToken);
            var hash = hashes[position];
            var candidates = lettersByKey.Candidates(
                Applications.ApplicationOf(keys.ProcessName(hash)),
                keys.CaptionKey(hash),
                keys.GenericKey(hash),
                keys.ValueKey(hash));
            // Zero candidates gives NoLetter, and exactly one is final; e.g. candidates [7, 3]
            // give the provisional letter 7 and queue the event for the vector choice.
            assigned[position] = candidates.Count == 0 ? NoLetter : candidates[0];
            if (candidates.Count > 1)
            {
                undecided.Add(new UndecidedEvent(position, candidates));
            }
        }
        return undecided;
    }

    private static void ChooseNearestParts(
        EngineModel model,
        IReadOnlyList<UndecidedEvent> undecided,
        IReadOnlyList<string> hashes,
        IReadOnlyDictionary<string, float[]> vectorByHash,
        int[] assigned,
        CancellationToken cancellationToken)
    {
        // Each candidate centroid is cloned and normalized at most once per call and then reused
        // across events; the clone leaves the model's own array untouched.
        var normalizedCentroids = new Dictionary<int, double[]>();
        for (var position = 0; position < undecided.Count; position++)
        {
            DistinctRows.CheckCancellation(position, cancellationToken);
            // hashes[position] is this event's hash because the two lists are aligned, while
            // undecided[position].Position maps back into assigned.
            var vector = Array.ConvertAll(vectorByHash[hashes[position]], component => (double)component);
            // A length mismatch throws instead of scoring vectors of different lengths against
            // each other.
            if (vector.Length != model.EmbedderDimension)
            {
                throw new EmbedderChangedException(
                    $"эмбеддер изменился после обучения: ожидалась длина вектора {model.EmbedderDimension}, получена {vector.Length}; нужно переобучение");
            }
            UnitVectors.NormalizeInPlace(vector);
            int? bestPart = null;
            var bestScore = double.NegativeInfinity;
            foreach (var part in undecided[position].Candidates)
            {
                // Candidates without a centroid are skipped; if none has one, bestPart stays null
                // and the provisional first candidate from AssignByKeys remains.
                if (!model.Centroids.TryGetValue(part, out var rawCentroid))
                {
                    continue;
                }
                if (!normalizedCentroids.TryGetValue(part, out var centroid))
                {
                    if (rawCentroid.Length != model.EmbedderDimension)
                    {
                        throw new EmbedderChangedException(
                            $"центроид буквы {part} длины {rawCentroid.Length}, а модель обучена на векторах длины {model.EmbedderDimension}; нужно переобучение");
                    }
                    centroid = (double[])rawCentroid.Clone();
                    UnitVectors.NormalizeInPlace(centroid);
                    normalizedCentroids[part] = centroid;
                }
                var score = Dot(centroid, vector);
                // Strict greater-than keeps the earliest candidate on a tie; e.g. scores 0.8, 0.8,
                // 0.5 choose the first candidate.
                if (bestPart is null || score > bestScore)
                {
                    bestPart = part;
                    bestScore = score;
                }
            }
            if (bestPart is { } chosenPart)
            {
                assigned[undecided[position].Position] = chosenPart;
            }
        }
    }

    /// <summary>
    /// Loops over left's length only; both callers' arrays have been checked against
    /// EmbedderDimension, so the lengths match.
    /// </summary>
    private static double Dot(double[] left, double[] right)
    {
        var sum = 0.0;
        for (var index = 0; index < left.Length; index++)
        {
            sum += left[index] * right[index];
        }
        return sum;
    }

    private sealed record UndecidedEvent(int Position, IReadOnlyList<int> Candidates);

    private sealed class CountingEmbeddingGenerator : DelegatingEmbeddingGenerator<string, Embedding<float>>
    {
        public CountingEmbeddingGenerator(IEmbeddingGenerator<string, Embedding<float>> inner)
            : base(inner)
        {
        }

        public int SentCount { get; private set; }

        public override Task<GeneratedEmbeddings<Embedding<float>>> GenerateAsync(
            IEnumerable<string> values,
            EmbeddingGenerationOptions? options = null,
            CancellationToken cancellationToken = default)
        {
            // Materializing lets the count be taken without enumerating a lazy sequence twice, and
            // the same collection is forwarded to the inner generator.
            var materialized = values as IReadOnlyCollection<string> ?? values.ToList();
            SentCount += materialized.Count;
            return base.GenerateAsync(materialized, options, cancellationToken);
        }

        // Внутренний генератор здесь не освобождается: им владеет вызывающий код.
        protected override void Dispose(bool disposing)
        {
        }
    }
}
