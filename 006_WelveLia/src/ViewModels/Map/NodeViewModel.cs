namespace WelveLia.ViewModels.Map;

/// <summary>
/// A reference to a map node: its id and the version it was read at.
/// </summary>
public class NodeViewModel
{
    public Guid Id { get; set; }
    public int Version { get; set; }
}
