/*
 * Summarizes how an operation's time windows were spent across apps, using activity slices grouped
 * by window id. Build handles one window at a time: Normalize turns the window's slices into
 * non-overlapping segments, and windows with enough active, app-attributed time become
 * observations. Build then combines the observations into top apps, top app-to-app transitions,
 * example windows and medians, using Median for each average. It returns null when fewer than five
 * windows qualify.
 */
namespace WelveLia.Services.TaskMining;

internal static class OptimizationActivityEvidenceBuilder
{
    private static readonly TimeSpan MaximumTransitionGap = TimeSpan.FromSeconds(1);
    private const double MinimumCoverage = .8;
    private const int MinimumOccurrences = 5;
    /// <summary>
    /// Windows with more slices than this still count as having data, but they are skipped.
    /// </summary>
    private const int MaximumSlicesPerOccurrence = 2000;

    public static OptimizationOperationActivity? Build(OptimizationActivityRequest request, ILookup<int, OptimizationActivitySlice> rows)
    {
        var observations = new List<Observation>();
        int occurrencesWithData = 0;
        foreach (var window in request.Windows)
        {
            // Skipping zero-length or reversed windows also keeps the coverage division below from
            // dividing by zero.
            if (window.End <= window.Start) continue;
            var windowRows = rows[window.Id].ToArray();
            if (windowRows.Length != 0) occurrencesWithData++;
            if (windowRows.Length == 0 || windowRows.Length > MaximumSlicesPerOccurrence) continue;
            var segments = Normalize(window, windowRows);
            // Normalize returns non-overlapping segments, so this total cannot exceed the window
            // length; 48 of 60 seconds gives coverage 0.8, which just passes.
            double covered = segments.Where(segment => segment.IsActive && !String.IsNullOrWhiteSpace(segment.App)).Sum(segment => (segment.End - segment.Start).TotalSeconds);
            double coverage = covered / (window.End - window.Start).TotalSeconds;
            if (coverage < MinimumCoverage) continue;
            var apps = segments.Where(segment => segment.IsActive && !String.IsNullOrWhiteSpace(segment.App)).GroupBy(segment => segment.App!)
                .ToDictionary(group => group.Key, group => group.Sum(segment => (segment.End - segment.Start).TotalSeconds));
            var switches = new List<(string From, string To)>();
            Segment? previous = null;
            foreach (var segment in segments)
            {
                // An inactive or unnamed segment clears previous, so no switch is recorded across
                // it.
                if (!segment.IsActive || String.IsNullOrWhiteSpace(segment.App)) { previous = null; continue; }
                // App names are compared case-sensitively; if A ends at 10:00:05, B starting at
                // 10:00:05.5 counts as a switch, but B starting at 10:00:07 does not.
                if (previous is not null && previous.App != segment.App && segment.Start >= previous.End && segment.Start - previous.End <= MaximumTransitionGap)
                    switches.Add((previous.App!, segment.App!));
                previous = segment;
            }
            observations.Add(new(window, coverage, covered, apps, switches));
        }
        if (observations.Count < MinimumOccurrences) return null;
        // Apps rank by how many observations contain them, ties broken by median seconds within
        // those observations.
        var operationApps = observations.SelectMany(observation => observation.Apps.Keys).Distinct().Select(app => new OptimizationActivityApp(
            app,
            observations.Count(observation => observation.Apps.ContainsKey(app)),
            Median(observations.Where(observation => observation.Apps.ContainsKey(app)).Select(observation => observation.Apps[app])))).OrderByDescending(app => app.Occurrences).ThenByDescending(app => app.MedianSecondsWhenPresent).Take(5).ToArray();
        // A transition's count is the number of observations containing that pair at least once,
        // not the total number of switches.
        var transitions = observations.SelectMany(observation => observation.Switches).Distinct().Select(pair => new OptimizationActivityTransition(pair.From, pair.To, observations.Count(observation => observation.Switches.Contains(pair))))
            .OrderByDescending(pair => pair.Occurrences).ThenBy(pair => pair.From, StringComparer.OrdinalIgnoreCase).ThenBy(pair => pair.To, StringComparer.OrdinalIgnoreCase).Take(5).ToArray();
        // The three windows with the most switches are chosen, the later start first on ties;
        // times are marked UTC without conversion.
        var examples = observations.OrderByDescending(observation => observation.Switches.Count).ThenByDescending(observation => observation.Window.Start).Take(3)
            .Select(observation => new OptimizationActivityExample(DateTime.SpecifyKind(observation.Window.Start, DateTimeKind.Utc), DateTime.SpecifyKind(observation.Window.End, DateTimeKind.Utc), observation.Coverage * 100, observation.Switches.Count, observation.Apps.Keys.ToArray())).ToArray();
        // The literal 80 is MinimumCoverage expressed as a percent.
        return new OptimizationOperationActivity(request.TotalOccurrences, request.Windows.Count, occurrencesWithData, observations.Count, 80,
            Median(observations.Select(observation => (observation.Window.End - observation.Window.Start).TotalSeconds)),
            Median(observations.Select(observation => observation.CoveredSeconds)),
            observations.Count(observation => observation.Switches.Count > 0),
            Median(observations.Select(observation => (double)observation.Switches.Count)),
            operationApps, transitions, examples);
    }

    private sealed record Segment(DateTime Start, DateTime End, string? App, bool IsActive);
    private sealed record Observation(OptimizationActivityWindow Window, double Coverage, double CoveredSeconds, Dictionary<string, double> Apps, List<(string From, string To)> Switches);

    private static List<Segment> Normalize(OptimizationActivityWindow window, IReadOnlyList<OptimizationActivitySlice> rows)
    {
        // Each slice is clipped to the window, empty results are dropped, and exact duplicates are
        // merged.
        var bounded = rows.Select(row => new Segment(row.Start < window.Start ? window.Start : row.Start, row.End > window.End ? window.End : row.End, row.App, row.IsActive))
            .Where(segment => segment.End > segment.Start).Distinct().ToArray();
        // Every distinct clipped boundary, in sorted order, splits the window into elementary
        // intervals.
        var bounds = bounded.SelectMany(segment => new[] { segment.Start, segment.End }).Distinct().Order().ToArray();
        var result = new List<Segment>();
        for (int i = 0; i + 1 < bounds.Length; i++)
        {
            // An interval is kept only when every covering segment agrees on app and activity;
            // active A over 0–10 and active B over 5–15 give A 0–5 and B 10–15, while 5–10 is
            // dropped.
            var candidates = bounded.Where(segment => segment.Start <= bounds[i] && segment.End >= bounds[i + 1]).Select(segment => (segment.App, segment.IsActive)).Distinct().ToArray();
            if (candidates.Length == 1) result.Add(new(bounds[i], bounds[i + 1], candidates[0].App, candidates[0].IsActive));
        }
        return result;
    }

    private static double Median(IEnumerable<double> source)
    {
        // Callers always pass at least one value; for example, {3,1,4,2} sorts to 1,2,3,4 and
        // yields (2+3)/2 = 2.5.
        var ordered = source.Order().ToArray();
        int middle = ordered.Length / 2;
        return ordered.Length % 2 == 1 ? ordered[middle] : (ordered[middle - 1] + ordered[middle]) / 2;
    }
}
