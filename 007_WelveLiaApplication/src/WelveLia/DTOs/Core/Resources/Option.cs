/*
 * Holds a resource type and a resource attribute as two settable strings.
 */
namespace WelveLia.DTOs.Core.Resources;

public sealed class Option
{
    public string ResourceType { get; set; }
    public string ResourceAttribute { get; set; }
}
