/*
 * Turns a flat list of performer steps into a people graph with four parts: per-performer node
 * counts, handover edges between consecutive performers in a case, collaboration edges between
 * performers who share a case, and separation-of-duties violations. Build drops steps with a null
 * or empty performer key and groups the rest by case id in ordinal order. It then passes those
 * groups to each builder that the options switch on. Each builder orders its own output by ordinal
 * keys, so repeated runs on the same input give the same lists.
 */
using WelveLia.Mining.Models;

namespace WelveLia.Mining.Algorithms;

public static class PeopleGraphBuilder
{
    public static PeopleGraph Build(
        IReadOnlyList<PerformerStep> steps,
        PeopleGraphOptions options)
    {
        // Empty input, or input where no step has a performer key, yields a graph of four empty
        // lists rather than null.
        if (steps.Count == 0)
            return new PeopleGraph([], [], [], []);

        var filtered = steps.Where(step => !string.IsNullOrEmpty(step.PerformerKey)).ToList();
        if (filtered.Count == 0)
            return new PeopleGraph([], [], [], []);

        // Ordering the groups by case id matters for SoD violations, which keep insertion order
        // and so come out case by case in ordinal case order.
        var byCase = filtered.GroupBy(step => step.CaseId).OrderBy(group => group.Key, StringComparer.Ordinal).ToList();

        var nodes = BuildNodes(filtered);
        // A section that the options switch off comes back as an empty list, so callers never see
        // null here.
        var handover = options.ComputeHandover ? BuildHandover(byCase) : [];
        var collaboration = options.ComputeWorkingTogether ? BuildCollaboration(byCase) : [];
        var sod = options.ComputeSod ? BuildSodViolations(byCase, options) : [];

        return new PeopleGraph(nodes, handover, collaboration, sod);
    }

    private static List<PeopleNode> BuildNodes(IReadOnlyList<PerformerStep> steps)
    {
        var eventCounts = new Dictionary<string, int>();
        var caseSets = new Dictionary<string, HashSet<string>>();

        foreach (var step in steps)
        {
            // Every step counts, so a performer with three steps in one case gets an event count
            // of 3 and a case count of 1.
            eventCounts[step.PerformerKey] = eventCounts.GetValueOrDefault(step.PerformerKey) + 1;
            if (!caseSets.TryGetValue(step.PerformerKey, out var set))
            {
                set = [];
                caseSets[step.PerformerKey] = set;
            }

            set.Add(step.CaseId);
        }

        return [.. eventCounts
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => new PeopleNode(pair.Key, pair.Value, caseSets[pair.Key].Count))];
    }

    private static List<HandoverEdge> BuildHandover(List<IGrouping<string, PerformerStep>> byCase)
    {
        var edgeCounts = new Dictionary<(string From, string To), int>();

        foreach (var caseGroup in byCase)
        {
            // Ties on timestamp are broken by activity and then by performer, so the handover
            // sequence does not depend on input order.
            var sequence = caseGroup
                .OrderBy(step => step.Timestamp)
                .ThenBy(step => step.Activity, StringComparer.Ordinal)
                .ThenBy(step => step.PerformerKey, StringComparer.Ordinal)
                .ToList();

            string? previousPerformer = null;
            foreach (var step in sequence)
            {
                // Only a change of performer adds an edge. For the sequence A, A, B, A the edges
                // are A to B once and B to A once, and A's repeated step adds nothing.
                if (previousPerformer is not null && previousPerformer != step.PerformerKey)
                {
                    var key = (previousPerformer, step.PerformerKey);
                    edgeCounts[key] = edgeCounts.GetValueOrDefault(key) + 1;
                }

                previousPerformer = step.PerformerKey;
            }
        }

        return [.. edgeCounts
            .OrderBy(pair => pair.Key.From, StringComparer.Ordinal)
            .ThenBy(pair => pair.Key.To, StringComparer.Ordinal)
            .Select(pair => new HandoverEdge(pair.Key.From, pair.Key.To, pair.Value))];
    }

    private static List<CollaborationEdge> BuildCollaboration(List<IGrouping<string, PerformerStep>> byCase)
    {
        var pairCounts = new Dictionary<(string A, string B), int>();

        foreach (var caseGroup in byCase)
        {
            // Distinct performers are sorted so each unordered pair is keyed once, with the
            // ordinally smaller name first. A case with A, B and C adds one each to (A,B), (A,C)
            // and (B,C), so a count is the number of shared cases, not of steps.
            var performers = caseGroup.Select(step => step.PerformerKey).Distinct().OrderBy(performer => performer, StringComparer.Ordinal).ToList();
            for (var firstIndex = 0; firstIndex < performers.Count; firstIndex++)
            {
                for (var secondIndex = firstIndex + 1; secondIndex < performers.Count; secondIndex++)
                {
                    var key = (performers[firstIndex], performers[secondIndex]);
                    pairCounts[key] = pairCounts.GetValueOrDefault(key) + 1;
                }
            }
        }

        return [.. pairCounts
            .OrderBy(pair => pair.Key.A, StringComparer.Ordinal)
            .ThenBy(pair => pair.Key.B, StringComparer.Ordinal)
            .Select(pair => new CollaborationEdge(pair.Key.A, pair.Key.B, pair.Value))];
    }

    private static List<SodViolation> BuildSodViolations(
        List<IGrouping<string, PerformerStep>> byCase,
        PeopleGraphOptions options)
    {
        var incompatiblePairs = options.IncompatiblePairs;
        // Without configured pairs there is nothing to check, so the per-case activity sets are
        // never built.
        if (incompatiblePairs is null || incompatiblePairs.Count == 0)
            return [];

        var violations = new List<SodViolation>();

        foreach (var caseGroup in byCase)
        {
            var activitiesByPerformer = new Dictionary<string, HashSet<string>>();
            foreach (var step in caseGroup)
            {
                if (!activitiesByPerformer.TryGetValue(step.PerformerKey, out var set))
                {
                    set = [];
                    activitiesByPerformer[step.PerformerKey] = set;
                }

                set.Add(step.Activity);
            }

            foreach (var (performer, activities) in activitiesByPerformer.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                // A violation is recorded once per case, performer and pair when that performer
                // did both activities anywhere in the case, whatever their order or how often they
                // were repeated.
                foreach (var (first, second) in incompatiblePairs)
                {
                    if (activities.Contains(first) && activities.Contains(second))
                        violations.Add(new SodViolation(caseGroup.Key, performer, first, second));
                }
            }
        }

        return violations;
    }
}
