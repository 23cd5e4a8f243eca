/*
 * Defines the type strings that mark diagram nodes as steps, events, gateways, data artifacts or
 * pools. The sets are built from the shared notation lists plus a few extra names. Every set
 * compares strings ordinally, so matching is exact and case-sensitive. The Is helpers wrap lookups
 * in these sets and are what the collector and resolver call.
 */
namespace WelveLia.Export.TipTapToDocx.StepsTable;

using WelveLia.Shared.Constants.NotationElements;

public static class StepElementTypes
{
    public const string DataObject = "dataObject";
    public const string DataStore = "dataStorage";

    /// <summary>
    /// A node appears in the steps table only if its type is in this set: tasks, sub-processes,
    /// call activities, intermediate events and the plain activity and event types.
    /// </summary>
    public static readonly IReadOnlySet<string> Steps = BpmnElements.TaskElements
        .Append("sub_process")
        .Append("callActivity")
        .Concat(BpmnElements.IntermediateEventElements)
        .Append("activity")
        .Append("event")
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Plain "event" counts as intermediate, so it gets the name prefix and is dropped along with
    /// the others when events are ignored.
    /// </summary>
    public static readonly IReadOnlySet<string> IntermediateEvents = BpmnElements.IntermediateEventElements
        .Append("event")
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Adds the short "and", "or" and "xor" names on top of the shared gateway list.
    /// </summary>
    public static readonly IReadOnlySet<string> Gateways = BpmnElements.GatewayElements
        .Append("gateway_parallel_event")
        .Append("and")
        .Append("or")
        .Append("xor")
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Listed on its own and not derived from Gateways.
    /// </summary>
    public static readonly IReadOnlySet<string> ParallelGateways = new HashSet<string>(StringComparer.Ordinal)
    {
        "gateway_parallel",
        "gateway_parallel_event",
        "and",
    };

    public static readonly IReadOnlySet<string> StartEvents = BpmnElements.StartEventElements
        .Concat(BpmnElements.StartInterruptingEventElements)
        .Concat(BpmnElements.StartNonInterruptingEventElements)
        .ToHashSet(StringComparer.Ordinal);

    public static readonly IReadOnlySet<string> EndEvents = BpmnElements.EndEventElements
        .ToHashSet(StringComparer.Ordinal);

    public static readonly IReadOnlySet<string> BoundaryEvents = BpmnElements.AllBoundaryEventElements
        .ToHashSet(StringComparer.Ordinal);

    public static readonly IReadOnlySet<string> NonInterruptingBoundaryEvents =
        BpmnElements.BoundaryNonInterruptingEventElements.ToHashSet(StringComparer.Ordinal);

    /// <summary>Pool elements whose label names a step's performer.</summary>
    public static readonly IReadOnlySet<string> Pools = new HashSet<string>(StringComparer.Ordinal)
    {
        "horizontalRoad",
        "verticalRoad",
    };

    public static bool IsStep(string type) => Steps.Contains(type);

    /// <summary>
    /// With ignoreEvents true, an "event" node is a step but is rejected here, while a task type is
    /// still accepted.
    /// </summary>
    public static bool IsStepNode(string type, bool ignoreEvents) =>
        IsStep(type) && (!ignoreEvents || !IsIntermediateEvent(type));

    public static bool IsGateway(string type) => Gateways.Contains(type);

    public static bool IsStartEvent(string type) => StartEvents.Contains(type);

    public static bool IsEndEvent(string type) => EndEvents.Contains(type);

    public static bool IsBoundaryEvent(string type) => BoundaryEvents.Contains(type);

    public static bool IsIntermediateEvent(string type) => IntermediateEvents.Contains(type);
}
