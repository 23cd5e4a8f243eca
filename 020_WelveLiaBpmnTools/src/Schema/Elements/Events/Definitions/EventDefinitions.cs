namespace WelveLia.BpmnTools.Schema.Elements.Events.Definitions;

/// <summary>
/// An event definition; Kind is the suffix it gives the event's notation type.
/// </summary>
public abstract class Definition
{
    public abstract string Kind { get; }
}

public class CompensateEventDefinition : Definition
{
    public override string Kind => "compensation";
}

public class ConditionalEventDefinition : Definition
{
    public override string Kind => "condition";
}

public class ErrorEventDefinition : Definition
{
    public override string Kind => "error";
}

public class EscalationEventDefinition : Definition
{
    public override string Kind => "escalation";
}

public class LinkEventDefinition : Definition
{
    public override string Kind => "link";
}

public class MessageEventDefinition : Definition
{
    public override string Kind => "message";
}

public class SignalEventDefinition : Definition
{
    public override string Kind => "signal";
}

public class TerminateEventDefinition : Definition
{
    public override string Kind => "terminate";
}

public class TimerEventDefinition : Definition
{
    public override string Kind => "timer";
}

public class CancelEventDefinition : Definition
{
    public override string Kind => "cancel";
}
