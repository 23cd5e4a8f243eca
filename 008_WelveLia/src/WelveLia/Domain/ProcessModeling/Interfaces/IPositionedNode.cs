namespace WelveLia.Domain.ProcessModeling.Interfaces;

/// <summary>
/// Interface for nodes that have position and size properties.
/// Used by handlers for absolute coordinate calculation and by policies for boundary checking.
/// </summary>
public interface IPositionedNode
{
    /// <summary>
    /// Together with Width and Height, X and Y give the rectangle used in boundary checks.
    /// </summary>
    double X { get; set; }
    double Y { get; set; }
    double Width { get; set; }
    double Height { get; set; }
}
