/*
 * Holds an integer id with its layout type for a node template.
 */
namespace WelveLia.InputModels;

public class NodeTemplateSettginsRequest
{
    public int Id { get; set; }

    public int LayoutType { get; set; }
}
