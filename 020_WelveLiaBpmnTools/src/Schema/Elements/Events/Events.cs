using System.Xml.Serialization;
using WelveLia.BpmnTools.Schema.Abstractions;

namespace WelveLia.BpmnTools.Schema.Elements.Events;

internal static class EventKind
{
    /// <summary>
    /// "none" without definitions, the single definition's kind, or "complex" ("parallel_complex"
    /// when parallelMultiple) for several.
    /// </summary>
    public static string Of(AbstractEvent e) => e.Definitions switch
    {
        null or [] => "none",
        [var d] => d.Kind,
        _ => e.ParallelMultiple ? "parallel_complex" : "complex"
    };
}

/// <summary>
/// Represents <bpmn:startEvent>. Inside an event sub-process a start event with a trigger is
/// interrupting or not.
/// </summary>
public class StartEvent : AbstractEvent
{
    [XmlIgnore] public bool IsForEventSubProcess { get; set; }

    public override string Type => EventKind.Of(this) is var kind && IsForEventSubProcess && kind != "none"
        ? (IsInterrupting ? "start_interrupting_event_" : "start_non_interrupting_event_") + kind
        : "start_event_" + kind;
}

/// <summary>
/// Represents <bpmn:intermediateThrowEvent>; one without a trigger is the plain intermediate event.
/// </summary>
public class IntermediateThrowEvent : AbstractEvent
{
    public override string Type => EventKind.Of(this) is var kind && kind == "none"
        ? "intermediate_event_catch_none"
        : "intermediate_event_throw_" + kind;
}

public class IntermediateCatchEvent : AbstractEvent
{
    public override string Type => "intermediate_event_catch_" + EventKind.Of(this);
}

/// <summary>
/// Represents <bpmn:boundaryEvent>; cancelActivity="false" makes it non-interrupting.
/// </summary>
public class BoundaryEvent : AbstractEvent
{
    public override string Type => (CancelActivity ? "boundary_event_" : "boundary_non_interrupting_event_") + EventKind.Of(this);
}

public class EndEvent : AbstractEvent
{
    public override string Type => "end_event_" + EventKind.Of(this);
}
