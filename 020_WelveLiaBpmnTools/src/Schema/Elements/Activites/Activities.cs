using System.Xml.Serialization;
using WelveLia.BpmnTools.Schema.Abstractions;
using WelveLia.Shared.Constants;

namespace WelveLia.BpmnTools.Schema.Elements.Activites;

/// <summary>
/// Loop or multi-instance characteristics of an activity, or a pool's multiplicity.
/// </summary>
public abstract class MarkerDefinition
{
}

/// <summary>
/// Represents <bpmn:multiInstanceLoopCharacteristics>.
/// </summary>
public class MultiInstanceLoopDefinition : MarkerDefinition
{
    [XmlAttribute("isSequential")] public bool IsSequential { get; set; }
}

/// <summary>
/// Represents <bpmn:standardLoopCharacteristics>.
/// </summary>
public class StandardLoopDefinition : MarkerDefinition
{
}

/// <summary>
/// Represents <bpmn:participantMultiplicity>.
/// </summary>
public class ParticipantMultiplicityDefinition : MarkerDefinition
{
}

public class Task : AbstractTask
{
    public override string Type => "task";
}

public class UserTask : AbstractTask
{
    public override string Type => "userTask";
}

public class ServiceTask : AbstractTask
{
    public override string Type => "serviceTask";
}

public class BusinessRuleTask : AbstractTask
{
    public override string Type => "businessRuleTask";
}

public class ScriptTask : AbstractTask
{
    public override string Type => "scriptTask";
}

public class ManualTask : AbstractTask
{
    public override string Type => "manualTask";
}

public class SendTask : AbstractTask
{
    public override string Type => "sending_message_activity";
}

public class ReceiveTask : AbstractTask
{
    public override string Type => "receiving_message_activity";
}

public class CallActivity : AbstractTask
{
    public override string Type => "callActivity";
}

/// <summary>
/// Represents <bpmn:subProcess>. Shown collapsed with its content on a map of its own, or as an
/// event sub-process when triggered by an event.
/// </summary>
public class SubProcess : AbstractProcess
{
    public override string Type => TriggeredByEvent ? "event_sub_process" : "sub_process_collapsed";
}

/// <summary>
/// Represents <bpmn:adHocSubProcess>: a sub-process with the ad-hoc marker.
/// </summary>
public class AdHocSubProcess : SubProcess
{
    public override List<NotationElementMarkerType> Markers => [.. base.Markers, NotationElementMarkerType.AdHoc];
}

/// <summary>
/// Represents <bpmn:transaction>.
/// </summary>
public class Transaction : AbstractProcess
{
    public override string Type => "transaction";
}
