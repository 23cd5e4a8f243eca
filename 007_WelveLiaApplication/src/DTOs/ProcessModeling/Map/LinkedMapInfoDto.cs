/*
 * Immutable record carrying a linked map's id, title, level, notation and notation variant, plus
 * an optional branch id.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Map;

public sealed record LinkedMapInfoDto
{
    public Guid MapId { get; init; }
    public string Title { get; init; } = string.Empty;
    public byte Level { get; init; }
    public string Notation { get; init; } = string.Empty;
    public string NotationVariant { get; init; } = string.Empty;
    public Guid? BranchId { get; init; }
}
