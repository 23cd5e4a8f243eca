/*
 * Ranks candidate fragments by word overlap with the query and returns the best topK as an already
 * completed task. Each query word adds log(1+occurrences), raw scores are damped by content
 * length, and results are sorted by score, highest first.
 */
using WelveLia.AI.Models;

namespace WelveLia.AI.Services;

public class SimpleRerankerService : IRerankerService
{
    public Task<List<(DocFragmentRecord Fragment, double Score)>> RerankAsync(
        string query,
        IEnumerable<DocFragmentRecord> candidates,
        int topK = 8,
        CancellationToken cancellationToken = default)
    {
        // Splits only on spaces, drops words of two characters or fewer and removes duplicates; an
        // empty query leaves no terms, so every score is 0.
        var queryTerms = query.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(t => t.Length > 2)
            .ToHashSet();

        var results = candidates.Select(candidate =>
        {
            var contentLower = candidate.ContentPlain.ToLowerInvariant();
            double score = 0;

            foreach (var term in queryTerms)
            {
                var count = CountOccurrences(contentLower, term);
                if (count > 0) score += Math.Log(1 + count);

                // This check sits inside the term loop, so a full-query match with three terms
                // adds 6.
                if (contentLower.Contains(query.ToLowerInvariant()))
                    score += 2;
            }

            var lengthPenalty = candidate.ContentPlain.Length / 1000.0;
            // A 2000-character fragment has a penalty of 2, so its score is divided by 1+ln(3),
            // about 2.10.
            var finalScore = score / (1 + Math.Log(1 + lengthPenalty));

            return (candidate, finalScore);
        })
        .OrderByDescending(x => x.finalScore)
        .Take(topK)
        .ToList();

        return Task.FromResult(results);
    }

    private static int CountOccurrences(string text, string term)
    {
        int count = 0;
        int index = 0;
        while ((index = text.IndexOf(term, index, StringComparison.Ordinal)) != -1)
        {
            count++;
            // Skipping past the match counts non-overlapping hits: "aa" in "aaaa" counts 2.
            index += term.Length;
        }
        return count;
    }
}
