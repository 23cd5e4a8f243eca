/*
 * Resource type with its modifiers string and a flag for contained resources.
 */
namespace WelveLia.ViewModels.Resources;

public sealed record ModifiersViewModel
{
    public int ResourceType { get; set; }

    public string? ModifiersString { get; set; }

    public bool ContainResources { get; set; }
}
