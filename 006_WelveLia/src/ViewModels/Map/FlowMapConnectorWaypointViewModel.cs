namespace WelveLia.ViewModels.Map;

/// <summary>
/// A bend point of a connector on the flow map, in drawing order by <see cref="Index"/>.
/// </summary>
public class FlowMapConnectorWaypointViewModel
{
    public double X { get; set; }
    public double Y { get; set; }
    public int Index { get; set; }
}
