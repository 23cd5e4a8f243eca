/*
 * Finds recurring processes in per-trace operation timelines and, optionally, broader themes that
 * group their operations. Timed occurrences are flattened into rows and split into one
 * time-ordered TraceDay per trace. Operations are then clustered into communities by how often
 * they run near each other. Settle repeatedly finds each community's instances per day and drops
 * communities lacking support or coherence until nothing changes. An optional link step merges
 * communities that follow one another and settles again. Surviving communities are described,
 * ranked by total time and grouped into themes fitted from the same neighbour data, and the
 * catalog also records the count and median length of all instances.
 */
using System.Globalization;
using WelveLia.TaskMining.Engine.Common;
using WelveLia.TaskMining.Engine.Time;

namespace WelveLia.TaskMining.Engine.Processes;

/// <summary>Discovers the operation processes and themes found inside traces of many cases.</summary>
public static class ProcessDiscovery
{
    /// <summary>
    /// Caps each reported example sequence at this many steps, after ExamplesPerProcess has chosen
    /// which sequences to keep.
    /// </summary>
    private const int ExampleSteps = 15;
    /// <summary>
    /// A theme names at most this many of its own operations, those with the most own seconds.
    /// </summary>
    private const int ThemeTopOperations = 8;
    // Orders sequences of numbers element by element, the shorter one first when one is a prefix of the other.
    private static readonly IComparer<IReadOnlyList<int>> NumberSequences =
        Comparer<IReadOnlyList<int>>.Create(static (IReadOnlyList<int> left, IReadOnlyList<int> right) =>
        {
            int count = Math.Min(left.Count, right.Count);
            for (int index = 0; index < count; index++)
            {
                int compared = left[index].CompareTo(right[index]);
                if (compared != 0)
                {
                    return compared;
                }
            }
            // For example, [1,3] sorts after [1,2,9] because the second elements decide, while
            // [1,2] sorts before [1,2,0] because it runs out first.
            return left.Count.CompareTo(right.Count);
        });

    /// <summary>Discovers from the time-aware operations of a <see cref="TimeAttributionResult"/>.</summary>
    public static ProcessCatalog Discover(
        TimeAttributionResult time,
        IReadOnlyDictionary<int, string> operationNames,
        ProcessSettings settings,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked before the settings, so a cancelled token throws even when
        // discovery is switched off.
        cancellationToken.ThrowIfCancellationRequested();
        if (!settings.Enabled)
        {
            return ProcessCatalog.Empty;
        }
        // Each row keeps trace and operation ids as text, because the community maps below are
        // keyed by that text; Render is the display name.
        var occurrences = new List<(string TraceId, double Start, double End, double Duration, string Render, string Operation, string Application)>();
        foreach ((long trace, IReadOnlyList<OperationOccurrence> traceOccurrences) in time.OccurrencesByTrace)
        {
            string traceId = TextualOrder.Text(trace);
            foreach (OperationOccurrence occurrence in traceOccurrences)
            {
                string operation = TextualOrder.Text(occurrence.OperationId);
                // An operation with no entry, or with an empty name, is shown as "op:" plus its id
                // text, so every row carries a non-empty name.
                string render = operationNames.TryGetValue(occurrence.OperationId, out string? name) && name.Length > 0 ? name : $"op:{operation}";
                occurrences.Add((traceId, occurrence.StartEpoch, occurrence.EndEpoch, occurrence.DurationSeconds, render, operation, occurrence.Application));
            }
        }
        return Discover(occurrences, settings, cancellationToken);
    }

    internal static ProcessCatalog Discover(
        IReadOnlyList<(string TraceId, double Start, double End, double Duration, string Render, string Operation, string Application)> occurrences,
        ProcessSettings settings,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Days follow ordinal trace-id order, and every later per-day list (steps, rows,
        // instances) is indexed in that same order.
        List<TraceDay> days = TraceDays(occurrences);
        NeighbourDays neighbourDays = NeighbourGraph.Days(
            days.Select((TraceDay day) => (day.TraceId, (IReadOnlyList<Step>)day.Steps)).ToList(),
            settings.AffinityWindow,
            settings.GTimeSeconds);
        // This is the raw clustering by neighbour affinity; Settle prunes it, so these communities
        // are only candidates.
        IReadOnlyDictionary<string, int> communities = OperationCommunities.Of(
            neighbourDays,
            days.Count,
            settings.MinOperationDays,
            settings.MinNeighbourDays,
            settings.AffinityThreshold,
            settings.ClusterThreshold,
            cancellationToken);
        (IReadOnlyDictionary<string, int> fittedCommunities, IReadOnlyList<IReadOnlyList<ProcessInstance>> fittedInstances) =
            Settle(days, communities, settings, cancellationToken);
        // The settled membership replaces the raw one, and the instances returned with it were
        // found under exactly that membership, which Describe and the instance lengths rely on.
        communities = fittedCommunities;
        IReadOnlyList<IReadOnlyList<ProcessInstance>> instancesByDay = fittedInstances;
        // Merging is optional; when it leaves membership unchanged, the settled result stands and
        // no second fixed-point search is run.
        if (settings.ProcessLink is double processLink)
        {
            IReadOnlyDictionary<string, int> merged = MergeNeighbouringProcesses(days, communities, instancesByDay, settings, processLink, cancellationToken);
            if (!SameMembership(merged, communities))
            {
                (communities, instancesByDay) = Settle(days, merged, settings, cancellationToken);
            }
        }
        // Communities are collected in first-seen order, walking days in order and each day's
        // instances in order, which gives the ranking below a stable input.
        var instancesOf = new Dictionary<int, List<DayInstance>>();
        List<int> orderedCommunities = [];
        for (int day = 0; day < days.Count; day++)
        {
            foreach (ProcessInstance instance in instancesByDay[day])
            {
                if (!instancesOf.TryGetValue(instance.Community, out List<DayInstance>? list))
                {
                    list = [];
                    instancesOf.Add(instance.Community, list);
                    orderedCommunities.Add(instance.Community);
                }
                // Each instance keeps its day and step span, so Describe can read that day's rows
                // directly.
                list.Add(new DayInstance(days[day], instance.First, instance.Last));
            }
        }
        // Drafts carry LocalId 0 until ranking assigns each its position: the process with the
        // most seconds becomes 0, and equal totals fall back to NumberSequences on the member ids.
        var draft = new List<DiscoveredProcess>();
        foreach (int community in orderedCommunities)
        {
            cancellationToken.ThrowIfCancellationRequested();
            draft.Add(Describe(community, instancesOf[community], communities, settings));
        }
        // Ordered by total time, the largest first.
        List<DiscoveredProcess> ordered = draft
            .OrderBy((DiscoveredProcess process) => -process.TotalDurationSeconds)
            .ThenBy((DiscoveredProcess process) => process.MemberLocalIds, NumberSequences)
            .Select((DiscoveredProcess process, int localId) => process with { LocalId = localId })
            .ToList();
        (IReadOnlyList<DiscoveredTheme> themes, IReadOnlyList<DiscoveredProcess> processes) =
            Themes(days, neighbourDays, communities, ordered, settings, cancellationToken);
        // Instance lengths are counted in steps, foreign steps inside a span included, over every
        // process instance; theme instances are not counted.
        List<int> lengths = orderedCommunities.SelectMany((int community) => instancesOf[community])
            .Select((DayInstance instance) => instance.Last - instance.First + 1)
            .Order()
            .ToList();
        // The median takes the upper middle element, so lengths 2, 3, 5 and 8 give index 2 and
        // thus 5; with no instances both figures are 0.
        return new ProcessCatalog(processes, themes, lengths.Count, lengths.Count > 0 ? lengths[lengths.Count / 2] : 0);
    }

    /// <summary>Discovers the themes: the operations that are neighbours within the processes.</summary>
    private static (IReadOnlyList<DiscoveredTheme> Themes, IReadOnlyList<DiscoveredProcess> Processes) Themes(
        IReadOnlyList<TraceDay> days,
        NeighbourDays neighbourDays,
        IReadOnlyDictionary<string, int> membership,
        IReadOnlyList<DiscoveredProcess> processes,
        ProcessSettings settings,
        CancellationToken cancellationToken)
    {
        // Themes are off when no resolution is set, and there is nothing to group when no
        // operation belongs to a process; the processes then pass through without theme ids.
        if (settings.ThemeResolution is not double resolution || membership.Count == 0)
        {
            return ([], processes);
        }
        // Edges between operations that pass the same day and affinity thresholds used for
        // processes feed the modularity grouping.
        IReadOnlyList<(string Operation, string Neighbour, double Affinity)> edges = NeighbourGraph.Edges(
            neighbourDays,
            days.Count,
            settings.MinOperationDays,
            settings.MinNeighbourDays,
            settings.AffinityThreshold);
        // The themes reuse the settling the groups were fitted from, for their spans and floor would otherwise differ.
        (IReadOnlyDictionary<string, int> themeCommunities, IReadOnlyList<IReadOnlyList<ProcessInstance>> instancesByDay) =
            Settle(days, ModularityGroups.Themes(edges, membership, resolution, cancellationToken), settings, cancellationToken);
        // Maps each process member's id text to the process's ranked number, so a theme can tell
        // which processes its operations come from.
        var processOfOperation = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (DiscoveredProcess process in processes)
        {
            foreach (int operation in process.MemberLocalIds)
            {
                processOfOperation[TextualOrder.Text(operation)] = process.LocalId;
            }
        }
        // Drafts are keyed by theme community, and the order list keeps the first day and instance
        // in which each theme appeared.
        var drafts = new Dictionary<int, ThemeDraft>();
        var order = new List<int>();
        for (int day = 0; day < days.Count; day++)
        {
            TraceDay traceDay = days[day];
            foreach (ProcessInstance instance in instancesByDay[day])
            {
                if (!drafts.TryGetValue(instance.Community, out ThemeDraft? draft))
                {
                    draft = new ThemeDraft();
                    drafts.Add(instance.Community, draft);
                    order.Add(instance.Community);
                }
                // The occurrence runs from the start of the instance's first row to the end of its
                // last row.
                draft.Occurrences.Add(OccurrenceOf(traceDay, instance.First, instance.Last));
                draft.Days.Add(traceDay.TraceId);
                for (int index = instance.First; index <= instance.Last; index++)
                {
                    (string _, double start, double end, double duration, string render, string operation, string application) = traceDay.Rows[index];
                    // Total and per-operation seconds include every row in the span, foreign
                    // operations too, while own seconds, names and applications come only from
                    // this theme's operations; coherence is the ratio of the two.
                    draft.TotalSeconds += duration;
                    draft.SecondsByOperation[operation] = draft.SecondsByOperation.GetValueOrDefault(operation) + duration;
                    if (IsOwn(themeCommunities, operation, instance.Community))
                    {
                        draft.OwnSeconds.Add(operation, duration);
                        draft.Names[operation] = render;
                        draft.Applications.Add(ObjectTypes.Of(application, 2), 1);
                    }
                }
            }
        }
        var themes = new List<DiscoveredTheme>();
        foreach (int community in order)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThemeDraft draft = drafts[community];
            IReadOnlyList<int> members = MembersOf(themeCommunities, community);
            // Owning processes are those that hold at least one theme member, listed as distinct
            // ascending process numbers; members in no process are skipped.
            List<int> owning = members
                .Select(member => TextualOrder.Text(member))
                .Where(processOfOperation.ContainsKey)
                .Select((string operation) => processOfOperation[operation])
                .Distinct()
                .Order()
                .ToList();
            // Own operations are ranked by own seconds, the largest first, with ties broken by
            // numeric id, and only the first names up to the cap are kept.
            List<string> topOperations = draft.OwnSeconds.InInsertionOrder
                .OrderBy((KeyValuePair<string, double> entry) => -entry.Value)
                .ThenBy((KeyValuePair<string, double> entry) => Number(entry.Key))
                .Take(ThemeTopOperations)
                .Select((KeyValuePair<string, double> entry) => draft.Names[entry.Key])
                .ToList();
            // Own seconds are summed with CompensatedSum in first-seen order. For example, 30 own
            // seconds of 40 total give coherence 0.75, and a theme with zero total gets 0 instead
            // of a division.
            double own = CompensatedSum.Of(draft.OwnSeconds.InInsertionOrder.Select((KeyValuePair<string, double> entry) => entry.Value));
            // LocalId 0 is a placeholder that the ranking below replaces.
            themes.Add(new DiscoveredTheme(
                0,
                members,
                owning,
                topOperations,
                draft.Occurrences.Count,
                draft.Days.Count,
                draft.TotalSeconds != 0 ? Math.Round(own / draft.TotalSeconds, 2) : 0,
                draft.Applications.MostCommon() ?? "",
                draft.TotalSeconds,
                ByNumber(draft.SecondsByOperation),
                draft.Occurrences));
        }
        // Themes are ranked the same way as processes: most seconds first, ties by member ids,
        // then numbered by position.
        List<DiscoveredTheme> numbered = themes
            .OrderBy((DiscoveredTheme theme) => -theme.TotalDurationSeconds)
            .ThenBy((DiscoveredTheme theme) => theme.MemberLocalIds, NumberSequences)
            .Select((DiscoveredTheme theme, int localId) => theme with { LocalId = localId })
            .ToList();
        // A process that owns operations in several themes ends up with the last of them in ranked
        // order, since later themes overwrite earlier entries.
        var themeOfProcess = new Dictionary<int, int>();
        foreach (DiscoveredTheme theme in numbered)
        {
            foreach (int process in theme.ProcessLocalIds)
            {
                themeOfProcess[process] = theme.LocalId;
            }
        }
        // Processes with no theme keep their record unchanged.
        var outProcesses = processes
            .Select((DiscoveredProcess process) => themeOfProcess.TryGetValue(process.LocalId, out int theme) ? process with { ThemeLocalId = theme } : process)
            .ToList();
        return (numbered, outProcesses);
    }

    /// <summary>Whether an operation is the operation of a community in its own right.</summary>
    private static bool IsOwn(IReadOnlyDictionary<string, int> membership, string operation, int community) =>
        membership.TryGetValue(operation, out int owner) && owner == community;

    /// <summary>
    /// Scans the whole map on each call and returns the community's operation ids in ascending
    /// numeric order.
    /// </summary>
    private static IReadOnlyList<int> MembersOf(IReadOnlyDictionary<string, int> membership, int community) =>
        membership.Where((KeyValuePair<string, int> pair) => pair.Value == community)
            .Select((KeyValuePair<string, int> pair) => Number(pair.Key))
            .Order()
            .ToList();

    /// <summary>
    /// Per-operation seconds are returned sorted by numeric operation id rather than in dictionary
    /// order.
    /// </summary>
    private static IReadOnlyList<(int Operation, double Seconds)> ByNumber(Dictionary<string, double> secondsByOperation) =>
        secondsByOperation
            .Select((KeyValuePair<string, double> pair) => (Number(pair.Key), pair.Value))
            .OrderBy(((int, double) pair) => pair.Item1)
            .ToList();

    /// <summary>
    /// Times come from the rows at the span's ends: the start of the first row and the end of the
    /// last.
    /// </summary>
    private static ProcessOccurrence OccurrenceOf(TraceDay day, int first, int last) =>
        new(day.TraceNumber, day.Rows[first].Start, day.Rows[last].End);

    /// <summary>
    /// Operation ids are parsed culture-invariantly; text that is not an integer makes int.Parse
    /// throw.
    /// </summary>
    private static int Number(string operation) =>
        int.Parse(operation, CultureInfo.InvariantCulture);

    /// <summary>
    /// Groups the rows into one TraceDay per trace id. Within a trace, rows are ordered by start
    /// time, and equal starts are ordered by ordinal operation id, so that step order does not
    /// depend on input order.
    /// </summary>
    private static List<TraceDay> TraceDays(IReadOnlyList<(string TraceId, double Start, double End, double Duration, string Render, string Operation, string Application)> occurrences)
    {
        var days = new List<TraceDay>();
        foreach ((string trace, double start, double end, double duration, string render, string operation, string application) in occurrences
                     .OrderBy(row => row.TraceId, StringComparer.Ordinal)
                     .ThenBy(row => row.Start)
                     .ThenBy(row => row.Operation, StringComparer.Ordinal))
        {
            // Sorting by trace id first keeps each trace contiguous, so a new day starts exactly
            // where the id changes.
            if (days.Count == 0 || days[^1].TraceId != trace)
            {
                // The trace id is also kept as a number; an id that is not an integer makes
                // long.Parse throw.
                days.Add(new TraceDay(trace, long.Parse(trace, CultureInfo.InvariantCulture)));
            }
            // Steps and Rows grow together, so an index into one names the same occurrence in the
            // other; instance spans rely on this.
            days[^1].Steps.Add(new Step(start, end, operation));
            days[^1].Rows.Add((trace, start, end, duration, render, operation, application));
        }
        return days;
    }

    /// <summary>Finds each day's instances and refits the communities on them, until they are a fixed point.</summary>
    private static (IReadOnlyDictionary<string, int> Communities, IReadOnlyList<IReadOnlyList<ProcessInstance>> InstancesByDay) Settle(
        IReadOnlyList<TraceDay> days,
        IReadOnlyDictionary<string, int> communityOf,
        ProcessSettings settings,
        CancellationToken cancellationToken)
    {
        // The caller's map is copied, so the pruning below never changes it.
        var membership = new Dictionary<string, int>(communityOf, StringComparer.Ordinal);
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Instances are searched again on every round, because dropping a community changes
            // which steps count as foreign for the others.
            IReadOnlyList<IReadOnlyList<ProcessInstance>> instances = InstancesByDay(days, membership, settings, cancellationToken);
            var supporting = new Dictionary<int, HashSet<string>>();
            var totalSeconds = new Dictionary<int, double>();
            var ownSeconds = new Dictionary<int, double>();
            for (int day = 0; day < days.Count; day++)
            {
                TraceDay traceDay = days[day];
                // A community can occur several times on one day, but the hash set counts that
                // trace only once towards support.
                foreach ((int community, int first, int last) in instances[day])
                {
                    if (!supporting.TryGetValue(community, out HashSet<string>? traces))
                    {
                        traces = new HashSet<string>(StringComparer.Ordinal);
                        supporting.Add(community, traces);
                    }
                    traces.Add(traceDay.TraceId);
                    // A span's total includes foreign rows inside it, while own seconds count only
                    // rows whose operation belongs to the same community.
                    for (int index = first; index <= last; index++)
                    {
                        double duration = traceDay.Rows[index].Duration;
                        totalSeconds[community] = totalSeconds.GetValueOrDefault(community) + duration;
                        if (IsOwn(membership, traceDay.Rows[index].Operation, community))
                        {
                            ownSeconds[community] = ownSeconds.GetValueOrDefault(community) + duration;
                        }
                    }
                }
            }
            // A community stays if enough distinct traces support it and its own seconds reach the
            // coherence share of its span time. For example, with MinSupport 2 and MinCoherence
            // 0.5, a community seen in 3 traces with 40 own of 100 total seconds is dropped,
            // because 40 is below 50.
            HashSet<int> kept = supporting
                .Where((KeyValuePair<int, HashSet<string>> pair) => pair.Value.Count >= settings.MinSupport
                    && ownSeconds.GetValueOrDefault(pair.Key) >= settings.MinCoherence * totalSeconds[pair.Key])
                .Select((KeyValuePair<int, HashSet<string>> pair) => pair.Key)
                .ToHashSet();
            // Refitting only removes operations whose community was dropped, including communities
            // that found no instance at all, so an equal count means nothing changed. Membership
            // shrinks every round, so the loop ends, at worst with an empty map.
            var refitted = membership.Where((KeyValuePair<string, int> pair) => kept.Contains(pair.Value))
                .ToDictionary((KeyValuePair<string, int> pair) => pair.Key, (KeyValuePair<string, int> pair) => pair.Value, StringComparer.Ordinal);
            if (refitted.Count == membership.Count)
            {
                // The returned instances were found under the returned membership, so the two
                // always match.
                return (membership, instances);
            }
            membership = refitted;
        }
    }

    private static IReadOnlyList<IReadOnlyList<ProcessInstance>> InstancesByDay(
        IReadOnlyList<TraceDay> days,
        IReadOnlyDictionary<string, int> membership,
        ProcessSettings settings,
        CancellationToken cancellationToken)
    {
        // Each day gets one entry, at the same index as in days.
        var instancesByDay = new List<IReadOnlyList<ProcessInstance>>(days.Count);
        foreach (TraceDay day in days)
        {
            cancellationToken.ThrowIfCancellationRequested();
            instancesByDay.Add(ProcessInstances.Find(day.Steps, membership, settings.GTimeSeconds, settings.MaxForeign, settings.MinEpisodeOps));
        }
        return instancesByDay;
    }

    /// <summary>Joins communities that occupy the same point of the daily sequence.</summary>
    private static IReadOnlyDictionary<string, int> MergeNeighbouringProcesses(
        IReadOnlyList<TraceDay> days,
        IReadOnlyDictionary<string, int> membership,
        IReadOnlyList<IReadOnlyList<ProcessInstance>> instancesByDay,
        ProcessSettings settings,
        double link,
        CancellationToken cancellationToken)
    {
        // Each instance becomes a synthetic step named by its community number and spanning from
        // its first step's start to its last step's end, so the neighbour graph treats communities
        // as operations.
        var sequenceDays = days.Select((TraceDay day, int dayIndex) =>
            (day.TraceId, (IReadOnlyList<Step>)instancesByDay[dayIndex]
                .Select((ProcessInstance instance) => new Step(day.Steps[instance.First].Start, day.Steps[instance.Last].End, TextualOrder.Text(instance.Community)))
                .ToList()))
            .ToList();
        cancellationToken.ThrowIfCancellationRequested();
        // A minimum of one day lets any community that was seen be grouped, and link takes the
        // place of the cluster threshold.
        IReadOnlyDictionary<string, int> similarity = OperationCommunities.Of(
            NeighbourGraph.Days(sequenceDays, settings.AffinityWindow, settings.GTimeSeconds),
            days.Count,
            1,
            settings.MinNeighbourDays,
            settings.AffinityThreshold,
            link,
            cancellationToken);
        // Each group is represented by its lowest community number; for example, if communities 4
        // and 7 are grouped, both map to 4.
        var lowest = new Dictionary<int, int>();
        foreach ((string operation, int community) in similarity)
        {
            int index = Number(operation);
            lowest[community] = Math.Min(lowest.GetValueOrDefault(community, index), index);
        }
        var target = similarity.ToDictionary(
            (KeyValuePair<string, int> pair) => Number(pair.Key),
            (KeyValuePair<string, int> pair) => lowest[pair.Value]);
        // Operation keys stay the same and only their community numbers move; a community absent
        // from the grouping keeps its own number.
        return membership.ToDictionary(
            (KeyValuePair<string, int> pair) => pair.Key,
            (KeyValuePair<string, int> pair) => target.GetValueOrDefault(pair.Value, pair.Value),
            StringComparer.Ordinal);
    }

    /// <summary>
    /// Two memberships are the same when they have equal counts and every key maps to the same
    /// community in both.
    /// </summary>
    private static bool SameMembership(IReadOnlyDictionary<string, int> left, IReadOnlyDictionary<string, int> right) =>
        left.Count == right.Count
        && left.All((KeyValuePair<string, int> pair) => right.TryGetValue(pair.Key, out int community) && community == pair.Value);

    /// <summary>Describes a community from its instances: its core operations, canonical order, time and example sequences.</summary>
    private static DiscoveredProcess Describe(
        int community,
        IReadOnlyList<DayInstance> instances,
        IReadOnlyDictionary<string, int> membership,
        ProcessSettings settings)
    {
        // Statistics are gathered across all instances. Spans count every row, while names,
        // presence, positions, application counts and sequences come only from the community's own
        // operations.
        var nameOf = new Dictionary<string, string>(StringComparer.Ordinal);
        var presence = new Dictionary<string, int>(StringComparer.Ordinal);
        var firstPositions = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        // Counts how often each display name occurs, keeping the order in which names were first
        // seen.
        var times = new OrderedDictionary<string, int>(StringComparer.Ordinal);
        var applications = new FirstSeenCounter<string>();
        var operationTime = new Dictionary<string, double>(StringComparer.Ordinal);
        double totalSeconds = 0;
        double communitySeconds = 0;
        var sequences = new List<IReadOnlyList<string>>();
        foreach ((TraceDay day, int first, int last) in instances)
        {
            // Records each own operation's first offset within this instance.
            var occurrence = new Dictionary<string, int>(StringComparer.Ordinal);
            var sequence = new List<string>();
            for (int index = first; index <= last; index++)
            {
                (string _, double _, double _, double duration, string render, string operation, string application) = day.Rows[index];
                // Total seconds and per-operation time include foreign rows inside the span, so
                // the coherence below compares own seconds with span time.
                totalSeconds += duration;
                operationTime[operation] = operationTime.GetValueOrDefault(operation) + duration;
                if (IsOwn(membership, operation, community))
                {
                    nameOf[operation] = render;
                    communitySeconds += duration;
                    times[render] = times.GetValueOrDefault(render) + 1;
                    applications.Add(ObjectTypes.Of(application, 2), 1);
                    // The position is the offset from the instance's first step, and TryAdd keeps
                    // only the first occurrence in the instance.
                    occurrence.TryAdd(operation, index - first);
                    // Consecutive repeats of one name collapse into a single step, so A, A, B, A
                    // becomes A, B, A.
                    if (sequence.Count == 0 || sequence[^1] != render)
                    {
                        sequence.Add(render);
                    }
                }
            }
            // Presence counts instances that contain the operation, not how many times it occurs.
            foreach ((string operation, int position) in occurrence)
            {
                presence[operation] = presence.GetValueOrDefault(operation) + 1;
                if (!firstPositions.TryGetValue(operation, out List<int>? positions))
                {
                    positions = [];
                    firstPositions.Add(operation, positions);
                }
                positions.Add(position);
            }
            sequences.Add(sequence);
        }

        // The core is the operations present in enough of the instances, relative to the most present one,
        // and the canonical order is by where each core operation stands in the instances.
        int topPresence = presence.Values.Max();
        // The core is ordered by numeric id. For example, with the most present operation in 10
        // instances and a CoreFraction of 0.5, an operation must appear in at least 5 instances.
        List<string> core = presence
            .Where((KeyValuePair<string, int> pair) => pair.Value >= settings.CoreFraction * topPresence)
            .Select((KeyValuePair<string, int> pair) => pair.Key)
            .OrderBy(Number)
            .ToList();
        // The canonical order uses the upper median of each operation's first offsets, so offsets
        // 1 and 4 give 4 and offsets 0, 2 and 5 give 2; ties fall back to numeric id.
        List<string> orderedCore = core
            .OrderBy((string operation) =>
            {
                List<int> positions = firstPositions[operation].Order().ToList();
                return positions[positions.Count / 2];
            })
            .ThenBy((string operation) => Number(operation))
            .ToList();

        // Identical name sequences from different instances are counted together, because the
        // comparer matches them by content.
        var instancesOf = new Dictionary<IReadOnlyList<string>, int>(NameSequences.Instance);
        foreach (IReadOnlyList<string> sequence in sequences)
        {
            instancesOf[sequence] = instancesOf.GetValueOrDefault(sequence) + 1;
        }
        // Like the catalog figure, this is the upper median of the collapsed sequence lengths.
        int[] lengths = sequences.Select((IReadOnlyList<string> sequence) => sequence.Count).Order().ToArray();
        int medianLength = lengths[lengths.Length / 2];

        // The example instances, nearest the typical length first.
        List<IReadOnlyList<string>> examples = sequences
            .OrderBy((IReadOnlyList<string> sequence) => Math.Abs(sequence.Count - medianLength))
            .ThenBy((IReadOnlyList<string> sequence) => sequence, NameSequences.Instance)
            .ToList();

        // The average instance length counts every step in each span; for example, spans of 3 and
        // 4 steps give 3.5, rounded to one decimal.
        long instanceSteps = instances.Sum((DayInstance instance) => (long)(instance.Last - instance.First + 1));
        // LocalId 0 and a null theme are placeholders that ranking and Themes fill in. Days are
        // listed distinct in ordinal trace-id order, and variants are ordered most frequent first,
        // then by NameSequences order.
        return new DiscoveredProcess(
            0,
            null,
            [.. core.Select((string operation) => nameOf[operation]).Order(StringComparer.Ordinal)],
            [.. core.Select(Number)],
            MembersOf(membership, community),
            [.. orderedCore.Select((string operation) => nameOf[operation])],
            core.Count,
            instances.Count,
            totalSeconds != 0 ? Math.Round(communitySeconds / totalSeconds, 2) : 0,
            Math.Round(instanceSteps / (double)instances.Count, 1),
            applications.MostCommon() ?? "",
            times,
            totalSeconds,
            ByNumber(operationTime),
            [.. instances.Select((DayInstance instance) => instance.Day).Distinct().OrderBy((TraceDay day) => day.TraceId, StringComparer.Ordinal).Select((TraceDay day) => day.TraceNumber)],
            [.. instances.Select((DayInstance instance) => OccurrenceOf(instance.Day, instance.First, instance.Last))],
            [.. examples.Take(settings.ExamplesPerProcess).Select((IReadOnlyList<string> sequence) => (IReadOnlyList<string>)sequence.Take(ExampleSteps).ToList())],
            [.. instancesOf
                .OrderBy((KeyValuePair<IReadOnlyList<string>, int> pair) => -pair.Value)
                .ThenBy((KeyValuePair<IReadOnlyList<string>, int> pair) => pair.Key, NameSequences.Instance)
                .Select((KeyValuePair<IReadOnlyList<string>, int> pair) => (pair.Key, pair.Value))]);
    }

    /// <summary>Compares by contents rather than by reference, so an instance maps back to its count.</summary>
    private sealed class NameSequences : IEqualityComparer<IReadOnlyList<string>>, IComparer<IReadOnlyList<string>>
    {
        /// <summary>
        /// A single shared instance is used; it holds no state.
        /// </summary>
        public static NameSequences Instance { get; } = new();

        /// <summary>
        /// Two sequences are equal when they hold the same names in the same order under ordinal
        /// comparison.
        /// </summary>
        public bool Equals(IReadOnlyList<string>? left, IReadOnlyList<string>? right) =>
            ReferenceEquals(left, right) || (left is not null && right is not null && left.SequenceEqual(right, StringComparer.Ordinal));

        /// <summary>
        /// Combines the names in order with ordinal hashing, so sequences that Equals matches share
        /// a hash.
        /// </summary>
        public int GetHashCode(IReadOnlyList<string> sequence)
        {
            var code = new HashCode();
            foreach (string operation in sequence)
            {
                code.Add(operation, StringComparer.Ordinal);
            }
            return code.ToHashCode();
        }

        /// <summary>
        /// Null sorts first, then names are compared ordinally one by one, with a prefix placed
        /// before a longer sequence; it returns 0 exactly when Equals holds.
        /// </summary>
        public int Compare(IReadOnlyList<string>? left, IReadOnlyList<string>? right)
        {
            if (ReferenceEquals(left, right))
            {
                return 0;
            }
            if (left is null)
            {
                return -1;
            }
            if (right is null)
            {
                return 1;
            }
            int count = Math.Min(left.Count, right.Count);
            for (int index = 0; index < count; index++)
            {
                int compared = string.CompareOrdinal(left[index], right[index]);
                if (compared != 0)
                {
                    return compared;
                }
            }
            return left.Count.CompareTo(right.Count);
        }
    }

    /// <summary>One trace of one day, ordered by when its operations ran.</summary>
    private sealed class TraceDay(string traceId, long traceNumber)
    {
        public string TraceId { get; } = traceId;
        /// <summary>
        /// The numeric form of TraceId, parsed when the day is built and reported in occurrences
        /// and day lists.
        /// </summary>
        public long TraceNumber { get; } = traceNumber;
        /// <summary>
        /// Step times and operation ids, fed to the neighbour graph and the instance search.
        /// </summary>
        public List<Step> Steps { get; } = [];
        /// <summary>
        /// The full rows, parallel to Steps, which supply durations, names and applications.
        /// </summary>
        public List<(string TraceId, double Start, double End, double Duration, string Render, string Operation, string Application)> Rows { get; } = [];
    }

    /// <summary>An occurrence of a community on one day, by the positions of its first and last step in that day.</summary>
    private readonly record struct DayInstance(TraceDay Day, int First, int Last);

    /// <summary>A theme under construction, in the order its operation spend is first seen.</summary>
    private sealed class ThemeDraft
    {
        /// <summary>
        /// Seconds over every row in the theme's spans, foreign operations included.
        /// </summary>
        public double TotalSeconds { get; set; }
        public List<ProcessOccurrence> Occurrences { get; } = [];
        /// <summary>
        /// Distinct traces in which the theme occurs.
        /// </summary>
        public HashSet<string> Days { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Seconds per operation id over all rows in the theme's spans.
        /// </summary>
        public Dictionary<string, double> SecondsByOperation { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Seconds per own operation, kept in the order first seen for the compensated sum and the
        /// ranking.
        /// </summary>
        public FirstSeenCounter<string> OwnSeconds { get; } = new();
        /// <summary>
        /// Display name of each own operation, looked up when top operations are listed.
        /// </summary>
        public Dictionary<string, string> Names { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Own rows per application type, from which the most common one is reported.
        /// </summary>
        public FirstSeenCounter<string> Applications { get; } = new();
    }
}
