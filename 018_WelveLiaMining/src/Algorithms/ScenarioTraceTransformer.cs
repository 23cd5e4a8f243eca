using WelveLia.Mining.Models;
using WelveLia.Mining.Models.WhatIf;

namespace WelveLia.Mining.Algorithms;

/// <summary>
/// Rewrites an event log for a what-if scenario: <see cref="InsertSequence"/> inserts steps
/// at a transition, rework removal shortens selected traces and activity removal drops events.
/// </summary>
public static class ScenarioTraceTransformer
{
    /// <summary>
    /// The trace contains the intervention's from -> to transition on or after its start date.
    /// </summary>
    public static bool HasInsertionPoint(EventTrace trace, WhatIfIntervention insert)
    {
        return HasTransitionPoint(trace, insert.FromActivity, insert.ToActivity, insert.FromDateUtc);
    }

    /// <summary>
    /// The trace contains a from -> to transition whose target is on or after <paramref name="fromDate"/>.
    /// </summary>
    public static bool HasTransitionPoint(
        EventTrace trace,
        string? from,
        string? to,
        DateTime? fromDate)
    {
        return CountTransitionPoints(trace, from, to, fromDate) > 0;
    }

    /// <summary>
    /// Counts the distinct points that can receive an inserted step.
    /// </summary>
    public static int CountTransitionPoints(
        EventTrace trace,
        string? from,
        string? to,
        DateTime? fromDate)
    {
        // Transitions are between events that are adjacent in time, so any event between From and
        // To breaks the transition.
        var ordered = trace.Events
            .OrderBy(activityEvent => activityEvent.Timestamp)
            .ToList();
        int points = 0;

        // Each adjacent pair is checked once. For example, A, B, A, B gives 2 points for A to B.
        for (int index = 0; index + 1 < ordered.Count; index++)
        {
            if (IsTransitionPoint(ordered[index], ordered[index + 1], from, to, fromDate))
            {
                points++;
            }
        }

        return points;
    }

    /// <summary>
    /// Removes the configured rework activity from a share of the traces that have the
    /// intervention's insertion point and contain that activity. The cases are picked
    /// deterministically in ordinal order of their IDs. Remaining events keep their relative timing.
    /// </summary>
    public static IReadOnlyList<EventTrace> RemoveReworkLoop(
        IReadOnlyList<EventTrace> traces,
        WhatIfIntervention insert,
        double fraction)
    {
        // A null list becomes an empty array, and an empty list is returned as the same instance.
        if (traces == null || traces.Count == 0)
        {
            return traces ?? Array.Empty<EventTrace>();
        }

        string? loop = insert.ReworkLoopActivity;
        if (string.IsNullOrEmpty(loop) || fraction <= 0d)
        {
            return traces;
        }

        // Values of zero or below have already returned, so this only caps the fraction at 1.
        double clampedFraction = Math.Clamp(fraction, 0d, 1d);
        var candidates = traces
            .Where(trace =>
                HasInsertionPoint(trace, insert) &&
                trace.Events.Any(activityEvent =>
                    string.Equals(activityEvent.ActivityName, loop, StringComparison.Ordinal)))
            .Select(trace => trace.CaseId)
            .OrderBy(caseId => caseId, StringComparer.Ordinal)
            .ToList();
        // The count is rounded down. For example, 0.5 × 5 candidates selects 2, and 0.1 × 5
        // selects none.
        int selectedCount = (int)Math.Floor(clampedFraction * candidates.Count);
        if (selectedCount <= 0)
        {
            return traces;
        }

        // Selection is by case ID, so every trace with a selected ID is rewritten.
        var selected = candidates.Take(selectedCount).ToHashSet(StringComparer.Ordinal);
        var result = new List<EventTrace>(traces.Count);
        foreach (EventTrace trace in traces)
        {
            // Every occurrence of the loop activity in a selected trace is removed, not just one.
            result.Add(selected.Contains(trace.CaseId)
                ? RemoveActivity(trace, loop)
                : trace);
        }

        return result;
    }

    /// <summary>
    /// Removes one activity from every trace, shifting all following events earlier so the
    /// gaps on either side of the removed event close up.
    /// </summary>
    public static IReadOnlyList<EventTrace> RemoveActivity(
        IReadOnlyList<EventTrace> traces,
        string? activity)
    {
        if (traces == null || traces.Count == 0)
        {
            return traces ?? Array.Empty<EventTrace>();
        }

        if (string.IsNullOrEmpty(activity))
        {
            return traces;
        }

        var result = new List<EventTrace>(traces.Count);
        foreach (EventTrace trace in traces)
        {
            result.Add(trace.Events.Any(activityEvent =>
                    string.Equals(activityEvent.ActivityName, activity, StringComparison.Ordinal))
                ? RemoveActivity(trace, activity)
                : trace);
        }

        return result;
    }

    private static EventTrace RemoveActivity(EventTrace trace, string activity)
    {
        var ordered = trace.Events
            .OrderBy(activityEvent => activityEvent.Timestamp)
            .ToList();
        var result = new List<ActivityEvent>(ordered.Count);
        TimeSpan shift = TimeSpan.Zero;

        for (int index = 0; index < ordered.Count; index++)
        {
            ActivityEvent current = ordered[index];
            if (string.Equals(current.ActivityName, activity, StringComparison.Ordinal))
            {
                // The gap up to the next event is added to the shift, so the
                // remaining events move earlier and keep their relative timing.
                if (index + 1 < ordered.Count)
                {
                    // The removed event's gap to the next event is dropped. For example, with A at
                    // 10:00, R at 11:00 and B at 13:00, B moves to 11:00. A removed last event
                    // adds no shift.
                    shift += ordered[index + 1].Timestamp - current.Timestamp;
                }
            }
            else
            {
                result.Add(Shift(current, -shift));
            }
        }

        // The returned events are in timestamp order, whatever order the input had.
        return new EventTrace(trace.CaseId, result);
    }

    /// <summary>
    /// Keeps only the listed activities: every other event is removed from every trace,
    /// exactly like <see cref="RemoveActivity"/> applied to each of them.
    /// </summary>
    public static IReadOnlyList<EventTrace> KeepActivities(
        IReadOnlyList<EventTrace> traces,
        IReadOnlySet<string> keep)
    {
        if (traces == null || traces.Count == 0)
        {
            return traces ?? Array.Empty<EventTrace>();
        }

        // An empty set leaves the traces unchanged rather than removing every event.
        if (keep == null || keep.Count == 0)
        {
            return traces;
        }

        return KeepEvents(traces, activityEvent => keep.Contains(activityEvent.ActivityName));
    }

    /// <summary>
    /// Keeps exactly the events for which <paramref name="keep"/> returns true and removes the
    /// rest from every trace, closing each gap while the surviving events keep their relative
    /// timing.
    /// </summary>
    public static IReadOnlyList<EventTrace> KeepEvents(
        IReadOnlyList<EventTrace> traces,
        Func<ActivityEvent, bool> keep)
    {
        if (traces == null || traces.Count == 0)
        {
            return traces ?? Array.Empty<EventTrace>();
        }

        ArgumentNullException.ThrowIfNull(keep);

        var result = new List<EventTrace>(traces.Count);
        foreach (EventTrace trace in traces)
        {
            // Traces that keep every event are returned as the same instance. Other traces call
            // the predicate a second time for each event, so it should have no side effects.
            result.Add(trace.Events.All(keep) ? trace : KeepEvents(trace, keep));
        }

        return result;
    }

    private static EventTrace KeepEvents(EventTrace trace, Func<ActivityEvent, bool> keep)
    {
        var ordered = trace.Events
            .OrderBy(activityEvent => activityEvent.Timestamp)
            .ToList();
        var result = new List<ActivityEvent>(ordered.Count);
        TimeSpan shift = TimeSpan.Zero;

        for (int index = 0; index < ordered.Count; index++)
        {
            ActivityEvent current = ordered[index];
            if (!keep(current))
            {
                // The gap up to the next event is added to the shift, so the
                // surviving events move earlier and keep their relative timing.
                if (index + 1 < ordered.Count)
                {
                    shift += ordered[index + 1].Timestamp - current.Timestamp;
                }
            }
            else
            {
                result.Add(Shift(current, -shift));
            }
        }

        return new EventTrace(trace.CaseId, result);
    }

    /// <summary>
    /// Inserts a single step of the given duration at the intervention's transition.
    /// </summary>
    public static IReadOnlyList<EventTrace> InsertStep(
        IReadOnlyList<EventTrace> traces,
        WhatIfIntervention insert,
        double durationHours)
    {
        // Empty From or To values are left to InsertSequence, which also returns the input
        // unchanged.
        if (traces == null || traces.Count == 0 || string.IsNullOrEmpty(insert.NewActivity))
        {
            return traces ?? Array.Empty<EventTrace>();
        }

        return InsertSequence(
            traces,
            insert.FromActivity,
            insert.ToActivity,
            new[] { (insert.NewActivity, durationHours) },
            insert.FromDateUtc);
    }

    /// <summary>
    /// Inserts the steps at every from -> to transition of every trace. The cumulative
    /// insert duration delays all downstream events; traces without a transition keep
    /// their events unchanged.
    /// </summary>
    public static IReadOnlyList<EventTrace> InsertSequence(
        IReadOnlyList<EventTrace> traces,
        string? fromActivity,
        string? toActivity,
        IReadOnlyList<(string Activity, double Hours)> steps,
        DateTime? fromDateUtc)
    {
        if (traces == null || traces.Count == 0)
        {
            return traces ?? Array.Empty<EventTrace>();
        }

        if (string.IsNullOrEmpty(fromActivity) ||
            string.IsNullOrEmpty(toActivity) ||
            steps == null || steps.Count == 0)
        {
            // Nothing to insert; hand the traces back untouched instead of copying them.
            return traces;
        }

        var result = new List<EventTrace>(traces.Count);
        foreach (EventTrace trace in traces)
        {
            result.Add(TransformCaseSequence(
                trace,
                fromActivity,
                toActivity,
                steps,
                fromDateUtc));
        }

        return result;
    }

    // Walk the case once: every event is shifted by the durations inserted so far, and
    // at each matching transition the step chain is emitted with its durations.
    private static EventTrace TransformCaseSequence(
        EventTrace trace,
        string fromActivity,
        string toActivity,
        IReadOnlyList<(string Activity, double Hours)> steps,
        DateTime? fromDateUtc)
    {
        var ordered = trace.Events
            .OrderBy(activityEvent => activityEvent.Timestamp)
            .ToList();
        var result = new List<ActivityEvent>(ordered.Count + steps.Count);
        TimeSpan shift = TimeSpan.Zero;

        for (int index = 0; index < ordered.Count; index++)
        {
            ActivityEvent current = ordered[index];
            result.Add(Shift(current, shift));

            if (index + 1 >= ordered.Count)
            {
                continue;
            }

            if (!IsTransitionPoint(
                    current,
                    ordered[index + 1],
                    fromActivity,
                    toActivity,
                    fromDateUtc))
            {
                continue;
            }

            // The steps start where the To event would have started, and To is pushed back by
            // their total duration. For example, with To at 10:00 and steps of 1 h and 0.5 h, the
            // steps run 10:00–11:00 and 11:00–11:30, and To moves to 11:30.
            DateTime cursor = ordered[index + 1].Timestamp + shift;
            foreach ((string activity, double hours) in steps)
            {
                // Negative hours become zero, and a zero-length step is still emitted.
                TimeSpan duration = TimeSpan.FromHours(Math.Max(0d, hours));
                // Inserted events have null attributes and so no resource, which means
                // ResourceAnalyzer skips them.
                result.Add(new ActivityEvent(
                    activity,
                    cursor,
                    cursor + duration,
                    duration,
                    null));

                cursor += duration;
                // The shift keeps growing across every transition point in the case, so later
                // insertions stack on top of earlier ones.
                shift += duration;
            }
        }

        return new EventTrace(trace.CaseId, result);
    }

    private static bool IsTransitionPoint(
        ActivityEvent current,
        ActivityEvent next,
        string? from,
        string? to,
        DateTime? fromDate)
    {
        // The start date is compared with the next event's original timestamp, not its shifted
        // one.
        return string.Equals(current.ActivityName, from, StringComparison.Ordinal) &&
            string.Equals(next.ActivityName, to, StringComparison.Ordinal) &&
            (!fromDate.HasValue || next.Timestamp >= fromDate.Value);
    }

    private static ActivityEvent Shift(ActivityEvent activityEvent, TimeSpan shift)
    {
        // A zero shift returns the same instance instead of a copy.
        if (shift == TimeSpan.Zero)
        {
            return activityEvent;
        }

        // Both ends move by the same amount, so the event's duration is unchanged.
        return activityEvent with
        {
            Timestamp = activityEvent.Timestamp + shift,
            EndTimestamp = activityEvent.EndTimestamp.HasValue
                ? activityEvent.EndTimestamp.Value + shift
                : null,
        };
    }
}
