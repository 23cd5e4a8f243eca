/*
 * Declares a timed operation step and a record holding day sets per operation and per operation
 * pair.
 */
namespace WelveLia.TaskMining.Engine.Processes;

public readonly record struct Step(double Start, double End, string Operation);

public sealed record NeighbourDays(
    IReadOnlyDictionary<string, IReadOnlySet<string>> DaysOf,
    IReadOnlyDictionary<(string First, string Second), IReadOnlySet<string>> Codays);
