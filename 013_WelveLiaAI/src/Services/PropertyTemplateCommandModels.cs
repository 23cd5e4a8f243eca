/*
 * Immutable inputs for creating a property template and for binding or unbinding templates on a
 * notation element at a level; required members must be set, Visible defaults to true and the
 * unbind list to empty.
 */
namespace WelveLia.AI.Services;

public sealed record CreatePropertyTemplateInput
{
    public required string Name { get; init; }

    public required string DisplayName { get; init; }

    public required int TypeId { get; init; }

    public bool IsRequired { get; init; }

    public bool IsMulti { get; init; }

    public bool Visible { get; init; } = true;

    public string? Comment { get; init; }
}

public sealed record PropertyTemplateBindingInput
{
    public required int NotationElementId { get; init; }

    public required int LevelNumber { get; init; }

    public required IReadOnlyCollection<int> BindTemplateIds { get; init; }

    public IReadOnlyCollection<int> UnbindTemplateIds { get; init; } = [];
}
