namespace WelveLia.PmmCore.Constants;

/// <summary>
/// BPMN node types that PMM tools handle apart. The values are those of BpmnElements in 009.
/// </summary>
public static class PmmToolsBpmnNodeTypes
{
    public const string HorizontalRoad = "horizontalRoad";
    public const string VerticalRoad = "verticalRoad";
    public const string EmptyPool = "emptyPool";
}

public static class RoadNodeTypes
{
    public const string GroupNone = "group_none";
}

public static class BpmnNodeTypes
{
    public const string Transaction = "transaction";
    public const string SubProcess = "sub_process";
    public const string EventSubProcess = "event_sub_process";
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
