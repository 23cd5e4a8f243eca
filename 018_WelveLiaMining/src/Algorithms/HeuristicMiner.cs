/*
 * Discovers a Petri net from aggregated directly-follows counts. Activities below the minimum
 * frequency are dropped and the rest are sorted ordinally. Dependency pairs are then chosen with
 * self-loop, length-two-loop and ordinary dependency measures. BuildNet turns each activity into a
 * visible transition and each dependency into a place. On each side of an activity, neighbours are
 * grouped into bundles by the AND measure, and more than one bundle is routed through a split or
 * join place with silent transitions. Ordinal sorting of activities and dependencies keeps the
 * generated ids t_i and p_i the same from run to run.
 */
using System.Linq;
using WelveLia.Mining.Abstractions;
using WelveLia.Mining.Models;

namespace WelveLia.Mining.Algorithms;

public sealed class HeuristicMiner
{
    /// <summary>
    /// Label shared by every silent split and join transition that EmitOutputArcs and EmitInputArcs
    /// create.
    /// </summary>
    private const string SilentTransitionName = "τ";

    public PetriNet Discover(HeuristicMinerInput input, HeuristicMinerOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        // A null options argument falls back to a default instance, so the thresholds are always
        // available.
        var thresholds = options ?? new HeuristicMinerOptions();

        // The ordinal sort fixes the index of each activity, and that index becomes its transition
        // id and its split or join suffix in BuildNet.
        var activities = input.Aggregates.ActivityFrequencies
            .Where(entry => entry.Value >= thresholds.MinActivityFrequency)
            .Select(entry => entry.Key)
            .OrderBy(activity => activity, StringComparer.Ordinal)
            .ToList();

        if (activities.Count == 0)
        {
            // With no activity left, the result has only the two terminal places; unlike BuildNet,
            // these places get no label.
            return new PetriNet([], [], [],
                new Place("p_initial"),
                new Place("p_final"));
        }

        var surviving = activities.ToHashSet(StringComparer.Ordinal);
        var dependencies = SelectDependencies(input, activities, surviving, thresholds);

        return BuildNet(input, activities, dependencies, thresholds);
    }

    private static HashSet<ActivityPair> SelectDependencies(
        HeuristicMinerInput input,
        IReadOnlyList<string> activities,
        HashSet<string> survivingActivities,
        HeuristicMinerOptions thresholds)
    {
        var dependencies = new HashSet<ActivityPair>();

        foreach (var activity in activities)
        {
            // A self-loop is tested before the pair loop. With 3 repeats the measure is 3/4 =
            // 0.75, and it only nears 1 as the count grows.
            var selfCount = input.Aggregates.FollowsCount(activity, activity);
            if (selfCount > 0 &&
                SelfLoopMeasure(selfCount) >= thresholds.DependencyThreshold)
            {
                dependencies.Add(new ActivityPair(activity, activity));
            }
        }

        for (var i = 0; i < activities.Count; i++)
        {
            // Starting j at i + 1 visits each unordered pair once; both directions are handled
            // inside the loop.
            for (var j = i + 1; j < activities.Count; j++)
            {
                var first = activities[i];
                var second = activities[j];
                var forward = input.Aggregates.FollowsCount(first, second);
                var backward = input.Aggregates.FollowsCount(second, first);
                // Pairs that never directly follow each other in either order cannot produce a
                // dependency.
                if (forward == 0 && backward == 0)
                {
                    continue;
                }

                var firstLoops = input.LoopCount(first, second);
                var secondLoops = input.LoopCount(second, first);
                // A length-two loop needs both directions observed and at least one loop count.
                // Loop counts 2 and 1 give 3/4 = 0.75. On success both directions are added and
                // the ordinary measure is skipped.
                if (forward > 0 && backward > 0 && (firstLoops > 0 || secondLoops > 0) &&
                    LengthTwoLoopMeasure(firstLoops, secondLoops) >= thresholds.DependencyThreshold)
                {
                    dependencies.Add(new ActivityPair(first, second));
                    dependencies.Add(new ActivityPair(second, first));
                    continue;
                }

                // Forward 8 and backward 1 give 7/10 = 0.7, while the reverse call gives -0.7.
                // With a positive threshold at most one direction can pass.
                if (DependencyMeasure(forward, backward) >= thresholds.DependencyThreshold)
                {
                    dependencies.Add(new ActivityPair(first, second));
                }

                if (DependencyMeasure(backward, forward) >= thresholds.DependencyThreshold)
                {
                    dependencies.Add(new ActivityPair(second, first));
                }
            }
        }

        dependencies.RemoveWhere(pair =>
            !survivingActivities.Contains(pair.Source) ||
            !survivingActivities.Contains(pair.Target));
        return dependencies;
    }

    private static PetriNet BuildNet(
        HeuristicMinerInput input,
        IReadOnlyList<string> activities,
        HashSet<ActivityPair> dependencies,
        HeuristicMinerOptions thresholds)
    {
        var initialPlace = new Place("p_initial", "Начало");
        var finalPlace = new Place("p_final", "Конец");

        var places = new List<Place> { initialPlace, finalPlace };
        var transitions = new List<Transition>();
        var arcs = new List<Arc>();

        var transitionIdByActivity = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var index = 0; index < activities.Count; index++)
        {
            var transitionId = $"t_{index}";
            transitionIdByActivity[activities[index]] = transitionId;
            transitions.Add(new Transition(transitionId, activities[index]));
        }

        var placeIdByDependency = new Dictionary<ActivityPair, string>();
        // HashSet enumeration order is not defined, so the pairs are sorted by source and then
        // target before they get p_index ids.
        var orderedDependencies = dependencies
            .OrderBy(pair => pair.Source, StringComparer.Ordinal)
            .ThenBy(pair => pair.Target, StringComparer.Ordinal)
            .ToList();
        for (var index = 0; index < orderedDependencies.Count; index++)
        {
            var pair = orderedDependencies[index];
            var placeId = $"p_{index}";
            placeIdByDependency[pair] = placeId;
            places.Add(new Place(placeId, $"{pair.Source} → {pair.Target}"));
        }

        // Neighbour lists keep the sorted order. A self-loop pair lands in both maps under the
        // same activity.
        var successorsByActivity = GroupByActivity(
            orderedDependencies, pair => pair.Source, pair => pair.Target);
        var predecessorsByActivity = GroupByActivity(
            orderedDependencies, pair => pair.Target, pair => pair.Source);

        for (var index = 0; index < activities.Count; index++)
        {
            var activity = activities[index];
            var transitionId = transitionIdByActivity[activity];

            // Output side: an end activity also gets a bundle to the final place. The AND test
            // compares successors in either order with the links from the activity. Between 4 and
            // links 5 and 5 give 4/11 ≈ 0.36.
            var outputBundles = BuildBundles(
                activity,
                successorsByActivity.GetValueOrDefault(activity) ?? new List<string>(),
                input.Aggregates.EndActivityFrequencies.ContainsKey(activity),
                finalPlace.Id,
                successor => placeIdByDependency[new ActivityPair(activity, successor)],
                (firstSuccessor, secondSuccessor) => AndMeasure(
                    input.Aggregates.FollowsCount(firstSuccessor, secondSuccessor) +
                    input.Aggregates.FollowsCount(secondSuccessor, firstSuccessor),
                    input.Aggregates.FollowsCount(activity, firstSuccessor),
                    input.Aggregates.FollowsCount(activity, secondSuccessor)) >= thresholds.AndThreshold);
            EmitOutputArcs(index, transitionId, outputBundles, places, transitions, arcs);

            // Mirror of the output side: start activities connect to the initial place, and
            // predecessor links feed the AND test.
            var inputBundles = BuildBundles(
                activity,
                predecessorsByActivity.GetValueOrDefault(activity) ?? new List<string>(),
                input.Aggregates.StartActivityFrequencies.ContainsKey(activity),
                initialPlace.Id,
                predecessor => placeIdByDependency[new ActivityPair(predecessor, activity)],
                (firstPredecessor, secondPredecessor) => AndMeasure(
                    input.Aggregates.FollowsCount(firstPredecessor, secondPredecessor) +
                    input.Aggregates.FollowsCount(secondPredecessor, firstPredecessor),
                    input.Aggregates.FollowsCount(firstPredecessor, activity),
                    input.Aggregates.FollowsCount(secondPredecessor, activity)) >= thresholds.AndThreshold);
            EmitInputArcs(index, transitionId, inputBundles, places, transitions, arcs);
        }

        return new PetriNet(places, transitions, arcs, initialPlace, finalPlace);
    }

    /// <summary>
    /// Собирает ветки одной стороны вокруг действия: параллельные соседи
    /// объединяются в одну ветку, взаимоисключающие идут отдельными ветками.
    /// Петля на себя даёт свою ветку, а на крайней стороне или без соседей
    /// добавляется ветка к начальному или конечному месту.
    /// </summary>
    private static List<List<string>> BuildBundles(
        string activity,
        IReadOnlyList<string> neighbours,
        bool isTerminalSide,
        string terminalPlaceId,
        Func<string, string> bundlePlaceId,
        Func<string, string, bool> areConcurrent)
    {
        var bundles = new List<List<string>>();
        // The self-loop neighbour is kept out of clustering and gets a bundle of its own.
        var hasSelfLoop = neighbours.Contains(activity, StringComparer.Ordinal);
        var realNeighbours = neighbours
            .Where(neighbour => !string.Equals(neighbour, activity, StringComparison.Ordinal))
            .ToList();

        foreach (var concurrentGroup in ClusterByConcurrency(realNeighbours, areConcurrent))
        {
            bundles.Add(concurrentGroup.Select(bundlePlaceId).ToList());
        }

        if (hasSelfLoop)
        {
            bundles.Add([bundlePlaceId(activity)]);
        }

        // Because of this step the result is never empty. An activity with no other neighbours,
        // even one with only a self-loop, still connects to the terminal place.
        if (isTerminalSide || realNeighbours.Count == 0)
        {
            bundles.Add([terminalPlaceId]);
        }

        return bundles;
    }

    /// <summary>
    /// Builds the connected groups of the concurrency relation among the neighbours. If a‖b and b‖c
    /// but not a‖c, all three still form one cluster. The visited set stops duplicates, and a
    /// neighbour concurrent with none forms a singleton.
    /// </summary>
    private static List<List<string>> ClusterByConcurrency(
        IReadOnlyList<string> neighbours,
        Func<string, string, bool> areConcurrent)
    {
        var clusters = new List<List<string>>();
        var visited = new HashSet<string>(StringComparer.Ordinal);

        foreach (var seed in neighbours)
        {
            if (!visited.Add(seed))
            {
                continue;
            }

            var cluster = new List<string> { seed };
            // The cluster grows while it is walked, so each new member is in turn checked against
            // every unvisited candidate.
            for (var index = 0; index < cluster.Count; index++)
            {
                foreach (var candidate in neighbours)
                {
                    if (visited.Contains(candidate) || !areConcurrent(cluster[index], candidate))
                    {
                        continue;
                    }

                    visited.Add(candidate);
                    cluster.Add(candidate);
                }
            }

            clusters.Add(cluster);
        }

        return clusters;
    }

    private static void EmitOutputArcs(
        int activityIndex,
        string transitionId,
        IReadOnlyList<List<string>> bundles,
        List<Place> places,
        List<Transition> transitions,
        List<Arc> arcs)
    {
        // With no bundles, nothing is emitted and the transition gets no outgoing arcs from here.
        if (bundles.Count == 0)
        {
            return;
        }

        // A single bundle is an AND-split: the transition writes directly to every place in it.
        if (bundles.Count == 1)
        {
            foreach (var placeId in bundles[0])
            {
                arcs.Add(new Arc(transitionId, placeId, ArcDirection.TransitionToPlace));
            }
            return;
        }

        // With several bundles, the transition feeds one split place. Each silent fork transition
        // takes that token and fills all places of its bundle, so exactly one bundle is chosen.
        var splitPlaceId = $"p_split_{activityIndex}";
        places.Add(new Place(splitPlaceId, "Выбор ветви"));
        arcs.Add(new Arc(transitionId, splitPlaceId, ArcDirection.TransitionToPlace));

        for (var bundle = 0; bundle < bundles.Count; bundle++)
        {
            var forkTransitionId = $"t_split_{activityIndex}_{bundle}";
            transitions.Add(new Transition(forkTransitionId, SilentTransitionName, IsSilent: true));
            arcs.Add(new Arc(splitPlaceId, forkTransitionId, ArcDirection.PlaceToTransition));
            foreach (var placeId in bundles[bundle])
            {
                arcs.Add(new Arc(forkTransitionId, placeId, ArcDirection.TransitionToPlace));
            }
        }
    }

    private static void EmitInputArcs(
        int activityIndex,
        string transitionId,
        IReadOnlyList<List<string>> bundles,
        List<Place> places,
        List<Transition> transitions,
        List<Arc> arcs)
    {
        if (bundles.Count == 0)
        {
            return;
        }

        if (bundles.Count == 1)
        {
            foreach (var placeId in bundles[0])
            {
                arcs.Add(new Arc(placeId, transitionId, ArcDirection.PlaceToTransition));
            }
            return;
        }

        // Mirror of the split. Each silent join transition consumes from every place of its bundle
        // and feeds the shared join place, which the activity transition consumes.
        var joinPlaceId = $"p_join_{activityIndex}";
        places.Add(new Place(joinPlaceId, "Слияние ветвей"));
        arcs.Add(new Arc(joinPlaceId, transitionId, ArcDirection.PlaceToTransition));

        for (var bundle = 0; bundle < bundles.Count; bundle++)
        {
            var joinTransitionId = $"t_join_{activityIndex}_{bundle}";
            transitions.Add(new Transition(joinTransitionId, SilentTransitionName, IsSilent: true));
            arcs.Add(new Arc(joinTransitionId, joinPlaceId, ArcDirection.TransitionToPlace));
            foreach (var placeId in bundles[bundle])
            {
                arcs.Add(new Arc(placeId, joinTransitionId, ArcDirection.PlaceToTransition));
            }
        }
    }

    /// <summary>
    /// Grouping keeps the order of the sorted dependency list inside each group.
    /// </summary>
    private static Dictionary<string, List<string>> GroupByActivity(
        IReadOnlyList<ActivityPair> dependencies,
        Func<ActivityPair, string> keySelector,
        Func<ActivityPair, string> valueSelector)
    {
        return dependencies
            .GroupBy(keySelector, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.Select(valueSelector).ToList(),
                StringComparer.Ordinal);
    }

    /// <summary>
    /// Мера различимости порядка «a→b» против «b→a»: вес контраста, погашенный
    /// знаменателем.
    /// </summary>
    private static double DependencyMeasure(int forwardCount, int backwardCount) =>
        (forwardCount - backwardCount) / (double)(forwardCount + backwardCount + 1);

    /// <summary>
    /// Any positive count gives a value from 0.5 up to but below 1, because the +1 keeps the ratio
    /// under 1.
    /// </summary>
    private static double SelfLoopMeasure(int selfCount) =>
        selfCount / (double)(selfCount + 1);

    /// <summary>
    /// Same saturating form as SelfLoopMeasure, applied to the combined loop counts of the pair.
    /// </summary>
    private static double LengthTwoLoopMeasure(int forwardLoops, int backwardLoops) =>
        (forwardLoops + backwardLoops) / (double)(forwardLoops + backwardLoops + 1);

    /// <summary>
    /// Concurrency score: follows between the two neighbours in either order, over their links to
    /// the activity plus one.
    /// </summary>
    private static double AndMeasure(int betweenCount, int firstLinkCount, int secondLinkCount) =>
        betweenCount / (double)(firstLinkCount + secondLinkCount + 1);
}
