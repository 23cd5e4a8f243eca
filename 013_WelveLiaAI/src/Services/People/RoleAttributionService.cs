/*
 * Attributes each distinct pair of performer key and activity, taken from resolved steps, to one
 * position from the performer's org assignments. ResolveAsync makes one batched assignment lookup.
 * It builds an affinity profile from the steps whose performer has exactly one assignment, then
 * runs each pair through Attribute. Attribute tries these in order: no candidates gives Ambiguous,
 * a single candidate wins outright, then learned affinity, then the source-system department hint,
 * and finally Ambiguous. The affinity evidence comes only from the steps passed into the same
 * call, and the results are ordered by performer key and then activity, both ordinal.
 */
using WelveLia.Application.Identity;
using WelveLia.Application.Identity.Models;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.People;

/// <summary>
/// Attributes a single (Employee, Activity) observation to one Position using cascading
/// evidence: single-candidate grounding, then activity-conditioned Position affinity, then a
/// source-system hint. When the evidence ladder cannot resolve the attribution, the result is
/// Ambiguous and the caller falls back to employee / orgchart-role processes.
/// </summary>
public sealed class RoleAttributionService : IRoleAttributionService
{
    private readonly IOrgDirectory orgDirectory;
    private readonly RoleAttributionOptions options;

    /// <summary>
    /// Builds a new <see cref="RoleAttributionService"/>.
    /// </summary>
    /// <param name="orgDirectory">The org directory used to look up assignments.</param>
    /// <param name="options">The ladder thresholds and department hints.</param>
    public RoleAttributionService(IOrgDirectory orgDirectory, RoleAttributionOptions options)
    {
        this.orgDirectory = orgDirectory;
        this.options = options;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<RoleAttribution>> ResolveAsync(
        IReadOnlyList<PerformerStep> steps,
        CancellationToken cancellationToken)
    {
        // Unresolved steps and steps with a null or empty performer key are dropped here, which is
        // what makes the later PerformerKey! dereferences hold.
        var resolved = steps.Where(static step => step.IsResolved && !string.IsNullOrEmpty(step.PerformerKey)).ToList();
        if (resolved.Count == 0)
        {
            return Array.Empty<RoleAttribution>();
        }

        // Distinct, ordinally sorted keys give the directory one deterministic batch request with
        // no duplicates.
        var employeeIds = resolved.Select(static step => step.PerformerKey!)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(static rowId => rowId, StringComparer.Ordinal)
            .ToList();
        var assignments = await orgDirectory.GetEmployeeAssignmentsBatchAsync(employeeIds, cancellationToken).ConfigureAwait(false);

        // The profile is built from every resolved step rather than from distinct pairs, so a
        // grounded performer who repeats an activity five times adds five to that position's
        // count.
        var affinity = BuildAffinityProfile(resolved, assignments);

        var attributions = new List<RoleAttribution>();
        // For each pair, the earliest step by timestamp supplies the source system used for the
        // hint; ties on timestamp go to the ordinally smallest source-system name.
        foreach (var (employeeRowId, activity, sourceSystem) in resolved
            .GroupBy(static step => (step.PerformerKey!, step.Activity))
            .OrderBy(static group => group.Key.Item1, StringComparer.Ordinal)
            .ThenBy(static group => group.Key.Item2, StringComparer.Ordinal)
            .Select(static group => (group.Key.Item1, group.Key.Item2, group.OrderBy(static step => step.Timestamp).ThenBy(static step => step.SourceSystem, StringComparer.Ordinal).First().SourceSystem)))
        {
            // A performer the directory returned nothing for gets an empty candidate list, which
            // Attribute turns into Ambiguous.
            var candidates = assignments.TryGetValue(employeeRowId, out var candidateList)
                ? candidateList
                : Array.Empty<EmployeeAssignment>();

            attributions.Add(Attribute(employeeRowId, activity, sourceSystem, candidates, affinity));
        }

        return attributions;
    }

    private RoleAttribution Attribute(
        string employeeRowId,
        string activity,
        string sourceSystem,
        IReadOnlyList<EmployeeAssignment> candidates,
        AffinityProfile affinity)
    {
        if (candidates.Count == 0)
        {
            return Ambiguous(employeeRowId, activity, candidates);
        }

        // A single assignment needs no evidence, so it is taken with full confidence 1.
        if (candidates.Count == 1)
        {
            var single = candidates[0];
            return new RoleAttribution(employeeRowId, activity, single.Position, single.Department, 1f, RoleMethod.Single, candidates);
        }

        var byAffinity = ResolveByAffinity(employeeRowId, activity, candidates, affinity);
        if (byAffinity is not null)
        {
            return byAffinity;
        }

        var byHint = ResolveBySourceHint(employeeRowId, activity, sourceSystem, candidates);
        if (byHint is not null)
        {
            return byHint;
        }

        return Ambiguous(employeeRowId, activity, candidates);
    }

    private RoleAttribution? ResolveByAffinity(
        string employeeRowId,
        string activity,
        IReadOnlyList<EmployeeAssignment> candidates,
        AffinityProfile affinity)
    {
        // An activity that no single-assignment step performed has no evidence, and the ladder
        // moves on to the source hint.
        if (!affinity.TryGet(activity, out var counts))
        {
            return null;
        }

        // Candidates whose position never appeared for this activity get weight 0 but stay in the
        // list, so they still count as runners-up.
        var weighted = candidates
            .OrderBy(static candidate => candidate.Position, StringComparer.Ordinal)
            .Select(candidate => (Candidate: candidate, Weight: (double)counts.GetValueOrDefault(candidate.Position)))
            .ToList();

        var weightSum = weighted.Sum(static entry => entry.Weight);
        // If none of this employee's positions has grounded evidence for the activity, the
        // normalisation below would divide by zero, so it stops here.
        if (weightSum <= 0)
        {
            return null;
        }

        // Weights are normalised to shares of the total, and ties are ordered by position
        // ordinally so the result is deterministic.
        var scored = weighted
            .Select(entry => (entry.Candidate, entry.Weight, Posterior: entry.Weight / weightSum))
            .OrderByDescending(static entry => entry.Posterior)
            .ThenBy(static entry => entry.Candidate.Position, StringComparer.Ordinal)
            .ToList();

        var best = scored[0].Posterior;
        var runnerUp = scored.Count > 1 ? scored[1].Posterior : 0d;
        var margin = best - runnerUp;

        // With counts A=6 and B=2, the posteriors are 0.75 and 0.25, so the margin is 0.5. The
        // margin <= 0 check rejects exact ties even when the configured threshold is zero or
        // negative.
        if (margin <= 0 || margin < options.AffinityMarginThreshold)
        {
            return null;
        }

        // Cold-start gate: no Position wins an activity on too few examples.
        var bestWeight = scored[0].Weight;
        // The cold-start gate compares the winner's raw count, not its share, so 3 of 3 still
        // fails when the minimum is 4.
        if (bestWeight < options.ColdStartMinExamples)
        {
            return null;
        }

        // Shrink the confidence toward ambiguity proportionally to how little evidence supports the winner.
        var confidence = margin * (bestWeight / (bestWeight + options.AffinitySmoothing));
        var chosen = scored[0].Candidate;
        // Confidence is the margin scaled by count/(count+smoothing). With margin 0.5, count 6 and
        // smoothing 2, it is 0.5×6/8 = 0.375, so sparse evidence stays well below 1.
        return new RoleAttribution(employeeRowId, activity, chosen.Position, chosen.Department, (float)confidence, RoleMethod.LearnedAffinity, candidates);
    }

    private RoleAttribution? ResolveBySourceHint(
        string employeeRowId,
        string activity,
        string sourceSystem,
        IReadOnlyList<EmployeeAssignment> candidates)
    {
        var hints = options.SourceSystemToDepartment;
        // Without a configured map, or without an entry for this exact source-system string, there
        // is no hint.
        if (hints is null || !hints.TryGetValue(sourceSystem, out var department))
        {
            return null;
        }

        var matching = candidates
            .Where(candidate => string.Equals(candidate.Department, department, StringComparison.Ordinal))
            .OrderBy(static candidate => candidate.Position, StringComparer.Ordinal)
            .ToList();

        // The hint decides only when exactly one candidate sits in the hinted department; none or
        // several leave the pair ambiguous.
        if (matching.Count != 1)
        {
            return null;
        }

        var chosen = matching[0];
        // Confidence 0 matches the Ambiguous result, so callers must read RoleMethod to tell a
        // hinted pick from an unresolved one.
        return new RoleAttribution(employeeRowId, activity, chosen.Position, chosen.Department, 0, RoleMethod.SourceHint, candidates);
    }

    private static RoleAttribution Ambiguous(string employeeRowId, string activity, IReadOnlyList<EmployeeAssignment> candidates)
    {
        // Position and department are null, but the candidates are still returned so the caller
        // can fall back with them.
        return new RoleAttribution(employeeRowId, activity, null, null, 0f, RoleMethod.Ambiguous, candidates);
    }

    /// <summary>
    /// Builds Activity -> Position evidence counts by attributing each single-candidate step's activity
    /// to its only Position. This is the self-supervised bootstrap: only grounded steps contribute,
    /// and steps with more than one candidate are never used.
    /// </summary>
    private static AffinityProfile BuildAffinityProfile(
        IReadOnlyList<PerformerStep> steps,
        IReadOnlyDictionary<string, IReadOnlyList<EmployeeAssignment>> assignmentsByEmployee)
    {
        var byActivity = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        foreach (var step in steps)
        {
            // Steps whose performer has zero assignments or several are skipped, because only they
            // would make the position uncertain.
            if (!assignmentsByEmployee.TryGetValue(step.PerformerKey!, out var candidates) || candidates.Count != 1)
            {
                continue;
            }

            var position = candidates[0].Position;
            if (!byActivity.TryGetValue(step.Activity, out var positionCounts))
            {
                positionCounts = new Dictionary<string, int>(StringComparer.Ordinal);
                byActivity[step.Activity] = positionCounts;
            }

            // GetValueOrDefault starts a position missing from the counts at 0, so the first
            // occurrence stores 1.
            positionCounts[position] = positionCounts.GetValueOrDefault(position) + 1;
        }

        return new AffinityProfile(byActivity);
    }

    /// <summary>Read-only Activity -> (Position -> grounded-example count).</summary>
    private sealed class AffinityProfile
    {
        /// <summary>
        /// Keyed by activity with ordinal comparison; the inner maps count grounded steps per
        /// position.
        /// </summary>
        private readonly IReadOnlyDictionary<string, Dictionary<string, int>> byActivity;

        /// <summary>
        /// Initializes a new instance of the <see cref="AffinityProfile"/> class.
        /// </summary>
        public AffinityProfile(IReadOnlyDictionary<string, Dictionary<string, int>> byActivity)
        {
            this.byActivity = byActivity;
        }

        /// <summary>
        /// Tries to get the Position counts recorded for a given activity.
        /// </summary>
        public bool TryGet(string activity, out IReadOnlyDictionary<string, int> counts)
        {
            if (byActivity.TryGetValue(activity, out var positionCounts))
            {
                counts = positionCounts;
                return true;
            }

            // On a miss the out value is a shared empty map rather than null, so callers can read
            // it safely even after a false return.
            counts = EmptyCounts;
            return false;
        }

        private static readonly IReadOnlyDictionary<string, int> EmptyCounts = new Dictionary<string, int>(0);
    }
}
