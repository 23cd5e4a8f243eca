using WelveLia.Shared.Constants.NotationElements;

namespace WelveLia.Shared.Helpers;

public static class MapServiceHelpers
{
    /// <summary>
    /// True for the horizontal and vertical road (lane) node types.
    /// </summary>
    public static bool IsRoad(string? type) => type is WorkflowElements.HORIZONTAL_ROAD or WorkflowElements.VERTICAL_ROAD;

    public static bool IsNotRoad(string? type) => !IsRoad(type);
}
