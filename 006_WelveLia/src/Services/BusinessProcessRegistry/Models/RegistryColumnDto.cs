/*
 * Immutable column description: Id, Name and DisplayName must be set when it is created, and the
 * other properties may be left out.
 */
namespace WelveLia.Services.BusinessProcessRegistry.Models;

public sealed record RegistryColumnDto
{
    public required int Id { get; init; }
    public required string Name { get; init; }
    public required string DisplayName { get; init; }
    /// <summary>
    /// If left unset, this stays null.
    /// </summary>
    public string EditorType { get; init; }
    public string DataType { get; init; }
    public bool IsSystem { get; init; }
    public bool Hidden { get; init; }
    public bool IsCascade { get; init; }
    public bool IsInheritance { get; init; }
}
