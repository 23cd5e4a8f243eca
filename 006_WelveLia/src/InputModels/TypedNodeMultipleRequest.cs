/*
 * Extends a multi-node request with a type name and an optional new id.
 */
namespace WelveLia.InputModels;

public class TypedNodeMultipleRequest : NodeMultipleRequest
{
    public string Type { get; set; }
    public Guid? NewId { get; set; }
}
