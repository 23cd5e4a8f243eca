/*
 * Immutable row record: Id, Level and Values must be set, while ProcessNumber and Notation default
 * to empty strings.
 */
namespace WelveLia.Services.BusinessProcessRegistry.Models;

public sealed record RegistryRowDto
{
    public required Guid Id { get; init; }
    public Guid? ParentId { get; init; }
    public required int Level { get; init; }
    public string ProcessNumber { get; init; } = string.Empty;
    public string Notation { get; init; } = string.Empty;
    /// <summary>
    /// If left unset, this is true.
    /// </summary>
    public bool IsAllowToRead { get; init; } = true;
    public required Dictionary<string, object?> Values { get; init; }
}
