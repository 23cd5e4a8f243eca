using WelveLia.Shared.Constants.NotationElements;

namespace WelveLia.PmmCore.Constants;

/// <summary>
/// BPMN pool node types, as BpmnElements.Pools names them.
/// </summary>
public static class PmmToolsBpmnNodeTypes
{
    public const string HorizontalRoad = BpmnElements.Pools.HORIZONTAL_POOL;
    public const string VerticalRoad = BpmnElements.Pools.VERTICAL_POOL;
    public const string EmptyPool = BpmnElements.Pools.EMPTY_POOL;
}

public static class RoadNodeTypes
{
    public const string GroupNone = BpmnElements.Artefacts.GROUP;
}

public static class BpmnNodeTypes
{
    public const string Transaction = BpmnElements.SubProcesses.TRANSACTION;
    public const string SubProcess = BpmnElements.SubProcesses.SUB_PROCESS;
    public const string EventSubProcess = BpmnElements.SubProcesses.EVENT_SUB_PROCESS;
}

/// <summary>
/// Sides of a node that a boundary node is aligned to.
/// </summary>
public static class PositionDictionary
{
    public const string Top = "top";
    public const string Right = "right";
    public const string Bottom = "bottom";
    public const string Left = "left";
}
