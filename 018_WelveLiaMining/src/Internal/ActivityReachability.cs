using WelveLia.Mining.Models;

namespace WelveLia.Mining.Internal;

/// <summary>
/// Транзитивное замыкание графа «directly-follows»: <see cref="CanReach"/> отвечает на вопрос
/// «есть ли маршрут из A в B» одним взглядом, без обхода графа в рантайме.
/// </summary>
internal sealed class ActivityReachability
{
    private readonly BitMatrix _adjacency;
    private readonly BitMatrix _reachability;

    private ActivityReachability(
        IReadOnlyList<string> activities,
        BitMatrix adjacency,
        BitMatrix reachability,
        BitRow startActivities,
        BitRow endActivities)
    {
        Activities = activities;
        _adjacency = adjacency;
        _reachability = reachability;
        StartActivities = startActivities;
        EndActivities = endActivities;
    }

    public IReadOnlyList<string> Activities { get; }
    public BitRow StartActivities { get; }
    public BitRow EndActivities { get; }
    public int Count => Activities.Count;

    /// <summary>
    /// Direct successor only; use CanReach for paths of any length.
    /// </summary>
    public bool HasEdge(int source, int target) => _adjacency.Get(source, target);
    /// <summary>
    /// Reads the precomputed closure, so a source reaches itself only when it lies on a cycle,
    /// including a self-loop.
    /// </summary>
    public bool CanReach(int source, int target) => _reachability.Get(source, target);

    /// <summary>
    /// Активности детерминированно упорядочены по <see cref="StringComparer.Ordinal"/>: все
    /// индексные результаты (маски, выбор детей, порядок ветвей) зависят от этой нумерации, а она
    /// не должна зависеть от хеширования строк процесса.
    /// </summary>
    public static ActivityReachability Build(DirectlyFollowsAggregates aggregates)
    {
        // Only activities with a frequency entry get an index; pairs, starts and ends naming any
        // other activity are dropped below instead of throwing.
        var activities = aggregates.ActivityFrequencies.Keys
            .OrderBy(static activity => activity, StringComparer.Ordinal)
            .ToList();

        var index = new Dictionary<string, int>(activities.Count, StringComparer.Ordinal);
        for (var i = 0; i < activities.Count; i++)
        {
            index[activities[i]] = i;
        }

        var adjacency = new BitMatrix(activities.Count);
        foreach (var pair in aggregates.DirectlyFollowsFrequencies.Keys)
        {
            if (index.TryGetValue(pair.Source, out var source) &&
                index.TryGetValue(pair.Target, out var target))
            {
                adjacency.Set(source, target);
            }
        }

        var start = new BitRow(activities.Count);
        foreach (var activity in aggregates.StartActivityFrequencies.Keys)
        {
            if (index.TryGetValue(activity, out var i))
            {
                start.Set(i);
            }
        }

        var end = new BitRow(activities.Count);
        foreach (var activity in aggregates.EndActivityFrequencies.Keys)
        {
            if (index.TryGetValue(activity, out var i))
            {
                end.Set(i);
            }
        }

        // The closure is computed once here; adjacency is kept separately so HasEdge still sees
        // only direct pairs.
        return new ActivityReachability(
            activities,
            adjacency,
            BitMatrix.TransitiveClosure(adjacency),
            start,
            end);
    }

    /// <summary>
    /// Rows from here match Count in length, which every BitRow set operation requires.
    /// </summary>
    public BitRow NewRow() => new(Count);
}
