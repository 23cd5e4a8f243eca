namespace WelveLia.ViewModels.Map;

/// <summary>The properties panel of a map node.</summary>
public class NodePropertiesViewModel
{
    public string? NodeType { get; set; }
    public string? NodeLabel { get; set; }
    public string? Number { get; set; }
    public string? Name { get; set; }
    public double? Time { get; set; }
    public string? PropertyDescription { get; set; }
    public List<NodePropertyStateViewModel> Properties { get; set; } = [];
    public bool IsAllowToEdit { get; set; }
    public string? Currency { get; set; }
}
