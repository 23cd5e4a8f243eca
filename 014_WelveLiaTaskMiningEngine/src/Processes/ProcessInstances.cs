namespace WelveLia.TaskMining.Engine.Processes;

using WelveLia.TaskMining.Engine.Operations;

/// <summary>One materialised process instance: a contiguous run of the
/// timeline in which its community recurs.</summary>
/// <param name="Community">Index of the owning process.</param>
/// <param name="First">Index of the first step, inclusive.</param>
/// <param name="Last">Index of the last step, inclusive.</param>
public readonly record struct ProcessInstance(int Community, int First, int Last);

/// <summary>Materialisation of process instances over the attributed
/// timeline.</summary>
public static class ProcessInstances
{
    /// <summary>
    /// Finds the instances of each community on the timeline. A step
    /// belongs to the community it is attributed to. An instance opens
    /// at a step of its community and runs while the community recurs,
    /// tolerating up to <paramref name="maxForeign"/> steps of other
    /// communities at a time; a quiet gap of more than
    /// <paramref name="maxGap"/> seconds always breaks it. Instances
    /// made of fewer than <paramref name="minOperations"/> distinct
    /// operations are dropped.
    /// </summary>
    /// <param name="steps">The steps in start order.</param>
    /// <param name="communityOf">Community per operation.</param>
    /// <param name="maxGap">Longest tolerated quiet gap, in seconds.</param>
    /// <param name="maxForeign">Longest tolerated run of foreign steps.</param>
    /// <param name="minOperations">Fewest distinct operations per
    /// instance.</param>
    /// <returns>The instances in timeline order.</returns>
    public static IReadOnlyList<ProcessInstance> Find(
        IReadOnlyList<Step> steps,
        IReadOnlyDictionary<string, int> communityOf,
        double maxGap,
        int maxForeign,
        int minOperations)
    {
        var found = new List<ProcessInstance>();
        var cursor = 0;
        while (cursor < steps.Count)
        {
            // A step whose operation has no community never opens an instance. Such steps are
            // skipped one at a time.
            if (!communityOf.TryGetValue(steps[cursor].Operation, out var community))
            {
                cursor++;
                continue;
            }
            var last = cursor;
            for (var r = cursor + 1; r < steps.Count; r++)
            {
                // The gap is measured from the previous step's end, whatever community that step
                // has. A long pause after a foreign step therefore still ends the instance.
                if (steps[r].Start - steps[r - 1].End > maxGap)
                {
                    break;
                }
                if (Belongs(steps[r], communityOf, community))
                {
                    last = r;
                }
                else if (r - last > maxForeign)
                {
                    // Reached when more than maxForeign steps have passed since the last own step,
                    // with unmapped steps counted as foreign. With last at 4 and maxForeign 2,
                    // steps 5 and 6 are tolerated and step 7 ends the run. Foreign steps after
                    // last stay outside the instance.
                    break;
                }
            }
            // Only the community's own operations are counted, so enclosed foreign steps cannot
            // lift an instance past minOperations.
            var operations = new HashSet<string>(System.StringComparer.Ordinal);
            for (var s = cursor; s <= last; s++)
            {
                if (Belongs(steps[s], communityOf, community))
                {
                    operations.Add(steps[s].Operation);
                }
            }
            if (operations.Count >= minOperations)
            {
                found.Add(new ProcessInstance(community, cursor, last));
            }
            // The cursor moves past last even when the instance was dropped. Foreign steps
            // enclosed in it therefore never open an instance of their own, while foreign steps
            // trailing after last are scanned again.
            cursor = last + 1;
        }
        return found;
    }

    private static bool Belongs(
        Step step,
        IReadOnlyDictionary<string, int> communityOf,
        int community)
    {
        return communityOf.TryGetValue(step.Operation, out var own) && own == community;
    }
}
