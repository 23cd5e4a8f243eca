/*
 * Carries a batch of node type changes. Each item names the node by id and version, and gives its
 * new type and notation element.
 */
namespace WelveLia.InputModels;

public class UpdateNodeTypeRequest
{
    public List<UpdateNodeTypeItemRequest> Items { get; set; }
}

public class UpdateNodeTypeItemRequest
{
    public Guid Id { get; set; }
    public int Version { get; set; }
    public int NotationElementId { get; set; }
    public string Type { get; set; }
    /// <summary>
    /// Geometry fields are nullable, so an item may omit any of them.
    /// </summary>
    public double? X { get; set; }
    public double? Y { get; set; }
    public double? Width { get; set; }
    public double? Height { get; set; }
}
