/*
 * Immutable record describing a map offered for selection: its id, title, level, notation and
 * optional identifier.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Map;

public sealed record AvailableMapDto
{
    public Guid MapId { get; init; }
    public string Title { get; init; } = string.Empty;
    public byte Level { get; init; }
    public string Notation { get; init; } = string.Empty;
    public string? Identifier { get; init; }

    /// <summary>
    /// Defaults to true, so an initializer that never sets it reports the level as matching.
    /// </summary>
    public bool LevelMatches { get; init; } = true;
}
