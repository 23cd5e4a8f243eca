/*
 * Short map summary: id, title, notation and level must be set at initialization, while variant
 * and identifier may stay null.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Map;

public sealed record MapLiteDto
{
    public required Guid Id { get; init; }
    public required string Title { get; init; }
    public required string Notation { get; init; }
    public required byte Level { get; init; }
    public string? NotationVariant { get; init; }
    public string? Identifier { get; init; }
}
