using WelveLia.Shared.Constants.NotationElements;

namespace WelveLia.Shared.Helpers;

public static class MapServiceHelpers
{
    /// <summary>
    /// True for the horizontal and vertical road (lane) node types.
    /// </summary>
    public static bool IsRoad(string? type) => type is WorkflowElements.HORIZONTAL_ROAD or WorkflowElements.VERTICAL_ROAD;

    public static bool IsNotRoad(string? type) => !IsRoad(type);

    /// <summary>
    /// True for the BPMN and workflow group frames.
    /// </summary>
    public static bool IsGroup(string? type) => type is BpmnElements.Artefacts.GROUP or WorkflowElements.GROUP;

    /// <summary>
    /// Groups are frames drawn apart from (beneath) the nodes they surround.
    /// </summary>
    public static bool IsDetachedGroupElement(string? type) => IsGroup(type);

    /// <summary>
    /// Roads move by their drag handle; group frames are not dragged.
    /// </summary>
    public static bool IsDraggable(string? type) => !IsGroup(type);
}
