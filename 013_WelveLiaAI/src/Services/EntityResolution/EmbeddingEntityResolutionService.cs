/*
 * Links two lists of texts by embedding similarity. Each side is embedded through the shared
 * cache, a cosine similarity matrix is built, and pairs are assigned one-to-one.
 * ResolveEntitiesAsync hands the assignment to GreedyMatcher with a fixed 0.5 threshold.
 * ResolveObjectInstancesAsync runs its own greedy pass with a threshold the caller chooses. Both
 * return an empty list without touching the cache when either input is empty.
 */
using WelveLia.AI.Models;
using WelveLia.Mining.Abstractions;
using WelveLia.Mining.Algorithms;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.EntityResolution;

/// <summary>
/// Links task-mining activity names to EA process-map elements using vector embeddings (cosine similarity) + greedy matching.
/// </summary>
/// <remarks>
/// Uses <see cref="IEntityEmbeddingCache"/> to avoid recomputing embeddings on every call.
/// Algorithm: cosine(activity, step) → greedy 1:1 → threshold 0.5.
/// </remarks>
public sealed class EmbeddingEntityResolutionService : IEntityResolutionService
{
    private IEntityEmbeddingCache _embeddingCache;
    private const double DefaultMinConfidence = 0.5;

    public EmbeddingEntityResolutionService(IEntityEmbeddingCache embeddingCache)
    {
        _embeddingCache = embeddingCache;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<EntityMatch>> ResolveEntitiesAsync(
        IReadOnlyList<string> miningActivities,
        IReadOnlyList<ProcessStepRef> mapSteps,
        CancellationToken cancellationToken = default)
    {
        if (miningActivities.Count == 0 || mapSteps.Count == 0)
            return [];

        var activityEmbeddings = await _embeddingCache.GetOrCreateEmbeddingsAsync(
            miningActivities, EntityEmbeddingKind.AdditionalView, cancellationToken: cancellationToken);

        // Names and node ids are projected from mapSteps in the same order, so index i in both
        // lists and in the step embeddings refers to mapSteps[i]; the node ids travel to the cache
        // as sourceIds.
        var stepTexts = mapSteps.Select(step => step.Name).ToList();
        var stepNodeIds = mapSteps.Select(step => step.NodeId).ToList();

        var stepEmbeddings = await _embeddingCache.GetOrCreateEmbeddingsAsync(
            stepTexts, EntityEmbeddingKind.ProcessStep, cancellationToken: cancellationToken, sourceIds: stepNodeIds);

        // The matrix is indexed [activity, step], the same way the object-instance path below
        // reads [sideA, sideB] from its matrix.
        var similarityMatrix = CosineSimilarity.ComputeMatrix(activityEmbeddings, stepEmbeddings);

        return GreedyMatcher.Match(miningActivities, mapSteps, similarityMatrix, DefaultMinConfidence);
    }

    public async Task<IReadOnlyList<ObjectInstanceMatch>> ResolveObjectInstancesAsync(
        IReadOnlyList<ObjectInstanceCandidate> sideA,
        IReadOnlyList<ObjectInstanceCandidate> sideB,
        double minConfidence = DefaultMinConfidence,
        Guid? businessProcessId = null,
        CancellationToken cancellationToken = default)
    {
        if (sideA.Count == 0 || sideB.Count == 0)
            return [];

        var sideATexts = sideA.Select(candidate => candidate.DisplayText).ToList();
        var sideBTexts = sideB.Select(candidate => candidate.DisplayText).ToList();

        var sideAEmbeddings = await _embeddingCache.GetOrCreateEmbeddingsAsync(
            sideATexts, EntityEmbeddingKind.ObjectInstance, businessProcessId, cancellationToken: cancellationToken);
        var sideBEmbeddings = await _embeddingCache.GetOrCreateEmbeddingsAsync(
            sideBTexts, EntityEmbeddingKind.ObjectInstance, businessProcessId, cancellationToken: cancellationToken);

        var similarityMatrix = CosineSimilarity.ComputeMatrix(sideAEmbeddings, sideBEmbeddings);

        // Only pairs at or above minConfidence become candidates, so an item whose best score is
        // below the threshold stays unmatched.
        var allowedPairs = new List<(int SideAIndex, int SideBIndex, double Confidence)>();
        for (var sideAIndex = 0; sideAIndex < sideA.Count; sideAIndex++)
        for (var sideBIndex = 0; sideBIndex < sideB.Count; sideBIndex++)
        {
            var confidence = similarityMatrix[sideAIndex, sideBIndex];
            if (confidence >= minConfidence)
                allowedPairs.Add((sideAIndex, sideBIndex, confidence));
        }

        // Candidates are sorted strongest first so the greedy pass claims the best pairs before
        // weaker ones. For example, with A0-B0 0.9, A0-B1 0.8 and A1-B0 0.7, A0-B0 is taken first.
        // The other two pairs are then skipped because A0 and B0 are already used, so A1 ends up
        // unmatched. The result is locally greedy, not a globally best assignment.
        allowedPairs.Sort((left, right) => right.Confidence.CompareTo(left.Confidence));

        var usedSideA = new HashSet<int>();
        var usedSideB = new HashSet<int>();
        var matches = new List<ObjectInstanceMatch>();
        foreach (var pair in allowedPairs)
        {
            // A pair is skipped once either of its items has been claimed, which keeps every item
            // in at most one match.
            if (usedSideA.Contains(pair.SideAIndex) || usedSideB.Contains(pair.SideBIndex))
                continue;
            usedSideA.Add(pair.SideAIndex);
            usedSideB.Add(pair.SideBIndex);
            var left = sideA[pair.SideAIndex];
            var right = sideB[pair.SideBIndex];
            matches.Add(new ObjectInstanceMatch(left.ObjectType, left.ObjectId, right.ObjectType, right.ObjectId, pair.Confidence, ResolutionStrategy.Embedding));
        }

        // The returned list is ordered by descending confidence.
        matches.Sort((left, right) => right.Confidence.CompareTo(left.Confidence));
        return matches;
    }
}
