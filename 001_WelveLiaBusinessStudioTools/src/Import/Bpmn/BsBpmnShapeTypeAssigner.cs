using WelveLia.VisioTools.MapNotations;
using WelveLia.VisioTools.Schema.Base;

namespace WelveLia.BusinessStudioTools.Import.Bpmn;

/// <summary>
/// Assigns BPMN shape types from Business Studio VDX shapes, translating provider-specific
/// event, gateway, and task types into the canonical BPMN notation.
/// </summary>
internal sealed class BsBpmnShapeTypeAssigner(
    IReadOnlyDictionary<string, string>? gatewayOperatorTypeByGuid = null,
    IReadOnlyDictionary<string, string>? activityTypeByGuid = null) : IShapeTypeAssigner
{
    /// <summary>
    /// VDX custom property the Business Studio exporter stamps on every shape to record the
    /// originating Business Studio element GUID. Used here to recover the BPMN type for
    /// gateways and tasks at import time.
    /// </summary>
    private const string ByteGuidPropertyName = "ByteGuid";

    /// <summary>
    /// When a dictionary is null, the GUID lookup is skipped and only the shape's own cells decide
    /// the type.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string>? gatewayOperatorTypeByGuid = gatewayOperatorTypeByGuid;
    private readonly IReadOnlyDictionary<string, string>? activityTypeByGuid = activityTypeByGuid;

    /// <inheritdoc/>
    public string AssignType(Shape shape) => shape.BaseType switch
    {
        "start_event_none" => AssignEventType(shape),
        "gateway_xor" => AssignGatewayType(shape),
        "task" => AssignTaskType(shape),
        _ => shape.BaseType,
    };

    /// <summary>
    /// Resolves the BPMN event flavour from the shape's <c>EventType</c> and <c>TriggerType</c>
    /// user cells. Shapes attached to a host are treated as boundary events; otherwise the
    /// event type selects the end, intermediate catch, intermediate throw or start event family.
    /// </summary>
    private static string AssignEventType(Shape shape)
    {
        // A missing or non-numeric cell reads as 0. For example, EventType 0 with TriggerType 0
        // gives "start_event_none".
        var eventType = ReadInt(shape, "EventType");
        var triggerType = ReadInt(shape, "TriggerType");

        // The boundary check comes first, so an attached shape becomes a boundary event whatever
        // its EventType.
        if (shape.BoundaryHostId.HasValue)
        {
            return AssignBoundaryEventType(triggerType);
        }

        // Only 1, 2 and 4 select another family. Every other value, 0 included, selects the start
        // event family.
        return eventType switch
        {
            1 => AssignEndEventType(triggerType),
            2 => AssignIntermediateCatchEventType(triggerType),
            4 => AssignIntermediateThrowEventType(triggerType),
            _ => AssignStartEventType(triggerType),
        };
    }

    /// <summary>
    /// Trigger values are compared exactly, not tested as flags. A combination such as 0x100 |
    /// 0x200 = 0x300 matches no arm and gives "start_event_none".
    /// </summary>
    private static string AssignStartEventType(int triggerType) => triggerType switch
    {
        1 => "start_event_message",
        2 => "start_event_timer",
        4 => "start_event_condition",
        0x100 => "start_event_signal",
        0x200 => "start_event_complex",
        0x400 => "start_event_parallel_complex",
        _ => "start_event_none",
    };

    private static string AssignEndEventType(int triggerType) => triggerType switch
    {
        1 => "end_event_message",
        8 => "end_event_error",
        0x10 => "end_event_escalation",
        0x40 => "end_event_cancel",
        0x80 => "end_event_compensation",
        0x100 => "end_event_signal",
        0x200 => "end_event_complex",
        0x800 => "end_event_terminate",
        _ => "end_event_none",
    };

    private static string AssignIntermediateCatchEventType(int triggerType) => triggerType switch
    {
        1 => "intermediate_event_catch_message",
        2 => "intermediate_event_catch_timer",
        4 => "intermediate_event_catch_condition",
        0x20 => "intermediate_event_catch_link",
        0x100 => "intermediate_event_catch_signal",
        0x200 => "intermediate_event_catch_complex",
        0x400 => "intermediate_event_catch_parallel_complex",
        _ => "intermediate_event_catch_none",
    };

    private static string AssignIntermediateThrowEventType(int triggerType) => triggerType switch
    {
        1 => "intermediate_event_throw_message",
        0x10 => "intermediate_event_throw_escalation",
        0x20 => "intermediate_event_throw_link",
        0x80 => "intermediate_event_throw_compensation",
        0x100 => "intermediate_event_throw_signal",
        0x200 => "intermediate_event_throw_complex",
        _ => "intermediate_event_catch_none",
    };

    /// <summary>
    /// Boundary events accept the widest trigger set of the four families, and anything unlisted
    /// gives "boundary_event_none".
    /// </summary>
    private static string AssignBoundaryEventType(int triggerType) => triggerType switch
    {
        1 => "boundary_event_message",
        2 => "boundary_event_timer",
        4 => "boundary_event_condition",
        8 => "boundary_event_error",
        0x10 => "boundary_event_escalation",
        0x40 => "boundary_event_cancel",
        0x80 => "boundary_event_compensation",
        0x100 => "boundary_event_signal",
        0x200 => "boundary_event_complex",
        0x400 => "boundary_event_parallel_complex",
        _ => "boundary_event_none",
    };

    /// <summary>
    /// Resolves the BPMN gateway flavour from the originating Business Studio element type.
    /// The original GUID is exposed via the <c>ByteGuid</c> property and looked up in the
    /// gateway operator type index. When the GUID is unknown, falls back to
    /// <c>gateway_parallel</c> for <c>GateType=32</c> and to <c>gateway_xor</c> otherwise.
    /// </summary>
    private string AssignGatewayType(Shape shape)
    {
        // The Business Studio operator type takes precedence over the shape's GateType cell.
        var operatorType = LookupByByteGuid(shape, this.gatewayOperatorTypeByGuid);
        var mapped = MapGatewayOperatorType(operatorType);

        // GateType is used only when the GUID is absent, unknown or carries an unmapped operator
        // type. For example, 32 gives "gateway_parallel", and 0 or a missing cell gives
        // "gateway_xor".
        return mapped ?? (ReadInt(shape, "GateType") == 32 ? "gateway_parallel" : "gateway_xor");
    }

    /// <summary>
    /// Resolves the BPMN task flavour the same way <see cref="AssignGatewayType"/> does:
    /// first from the Business Studio side via the originating GUID, then from the shape's
    /// <c>SubProcessType</c> and <c>TaskType</c> values.
    /// </summary>
    private string AssignTaskType(Shape shape)
    {
        // The Business Studio activity type takes precedence over the TaskType and SubProcessType
        // cells.
        var activityType = LookupByByteGuid(shape, this.activityTypeByGuid);
        var mapped = MapActivityType(activityType);

        if (mapped is not null)
        {
            return mapped;
        }

        var taskType = ReadInt(shape, "TaskType");
        var subProcessType = ReadInt(shape, "SubProcessType");

        // SubProcessType 1 wins over any TaskType value.
        if (subProcessType == 1)
        {
            return "sub_process_collapsed";
        }

        // A TaskType that is unlisted, missing or 0 leaves the plain "task".
        return taskType switch
        {
            24 => "userTask",
            40 => "manualTask",
            56 => "scriptTask",
            72 => "serviceTask",
            88 => "businessRuleTask",
            _ => "task",
        };
    }

    /// <summary>
    /// Maps the canonical Business Studio gateway <c>operatorType</c> values
    /// to the matching BPMN gateway shape type.
    /// Returns <see langword="null"/> for unknown values so the caller can apply its own
    /// default rather than guess wrong.
    /// </summary>
    private static string? MapGatewayOperatorType(string? operatorType) => operatorType switch
    {
        "ExclusiveGateway" => "gateway_xor",
        "InclusiveGateway" => "gateway_or",
        "ParallelGateway" => "gateway_parallel",
        "ComplexGateway" => "gateway_complex",
        "EventGateway" or "EventBasedGateway" => "gateway_eventbased",
        _ => null,
    };

    /// <summary>
    /// Maps the canonical Business Studio task <c>type</c> values to the matching BPMN
    /// activity shape type. Sub-processes map to <c>sub_process_collapsed</c>; unknown
    /// values return <see langword="null"/>.
    /// </summary>
    private static string? MapActivityType(string? activityType) => activityType switch
    {
        "UserTask" => "userTask",
        "ServiceTask" => "serviceTask",
        "ManualTask" => "manualTask",
        "ScriptTask" => "scriptTask",
        "BusinessRuleTask" => "businessRuleTask",
        "Subprocess" => "sub_process_collapsed",
        "AbstractTask" => "task",
        _ => null,
    };

    /// <summary>
    /// Reads the <c>ByteGuid</c> VDX custom property off the shape and looks it up in the
    /// supplied dictionary. Returns <see langword="null"/> when either the property or the
    /// dictionary is missing.
    /// </summary>
    private static string? LookupByByteGuid(Shape shape, IReadOnlyDictionary<string, string>? lookup)
    {
        // A null dictionary disables the lookup, and callers then fall back to the shape cells.
        if (lookup is null)
        {
            return null;
        }

        // The GUID is read from the shape's Property section, not from the User section that
        // ReadInt reads. A shape without it yields null.
        var byteGuid = shape.GetSectionCellValue<string>("Property", ByteGuidPropertyName, "Value");
        return byteGuid is null ? null : lookup.GetValueOrDefault(byteGuid);
    }

    private static int ReadInt(Shape shape, string rowName)
    {
        var raw = shape.GetSectionCellValue<string>("User", rowName, "Value");
        // Parse failure gives 0, so callers always reach their default arms instead of throwing.
        return int.TryParse(raw, out var value) ? value : 0;
    }
}
