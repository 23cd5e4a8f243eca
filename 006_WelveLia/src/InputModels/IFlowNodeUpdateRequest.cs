/*
 * Carries a node's string id, its position and size as doubles, its text and its group id.
 */
namespace WelveLia.InputModels;

public class IFlowNodeUpdateRequest
{
    public string Id { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Height { get; set; }
    public double Width { get; set; }
    public string Text { get; set; }
    public string GroupId { get; set; }
}
