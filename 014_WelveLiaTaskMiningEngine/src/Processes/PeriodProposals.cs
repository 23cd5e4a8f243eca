namespace WelveLia.TaskMining.Engine.Processes;

public readonly record struct Step(double Start, double End, string Operation);

public sealed record NeighbourDays(
    IReadOnlyDictionary<string, IReadOnlySet<string>> DaysOf,
    IReadOnlyDictionary<(string Preceding, string Following), IReadOnlySet<string>> Codays);
