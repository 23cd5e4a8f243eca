/*
 * Groups, for one object type, its directly-follows graph, its object traces and an object count
 * that is set separately from the traces.
 */
namespace WelveLia.AI.Models.Ocpm
{
    public sealed class OcelPerspective
    {
        public required string ObjectType { get; init; }
        public required WelveLia.Mining.Models.DirectlyFollowsGraph Dfg { get; init; }
        public IReadOnlyList<OcelObjectTrace> Traces { get; init; } = Array.Empty<OcelObjectTrace>();
        public int ObjectCount { get; init; }
    }
}
