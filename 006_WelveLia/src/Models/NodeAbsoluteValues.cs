/*
 * Mutable holder of a node's id, position, size, stacking order and optional group id.
 */
namespace WelveLia.Models;
public class NodeAbsoluteValues
{
    public Guid Id { get; set; }

    public double X { get; set; }

    public double Y { get; set; }

    public double Width { get; set; }

    public double Height { get; set; }

    public int ZIndex { get; set; }

    public Guid? GroupId { get; set; }
}
