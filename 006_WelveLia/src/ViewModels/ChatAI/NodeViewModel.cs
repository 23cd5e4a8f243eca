/*
 * One node of a preview map, with its identity, text, type, size, position and style.
 */
using System;

namespace WelveLia.ViewModels.ChatAI;

public class NodeViewModel
{
    public Guid Id { get; set; }
    /// <summary>
    /// Null when the node has no parent.
    /// </summary>
    public Guid? ParentId { get; set; }
    public string Text { get; set; }
    public string Type { get; set; }

    public double Width { get; set; }
    public double Height { get; set; }
    public double X { get; set; }
    public double Y { get; set; }

    public NodeStyleViewModel Styling { get; set; }
}
