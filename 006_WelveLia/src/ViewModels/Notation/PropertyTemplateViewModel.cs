namespace WelveLia.ViewModels.Notation;

/// <summary>A property template offered for a level and notation element: its id, name and shown name.</summary>
public class PropertyTemplateViewModel
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string DisplayName { get; set; }
}
