/*
 * Immutable record of a map's place in a hierarchy: path, level, identifier and creation time.
 */
using Microsoft.EntityFrameworkCore;

namespace WelveLia.Services.ProcessModeling.Map;

public sealed record HierarchyInfo
{
    public Guid MapId { get; init; }
    public LTree Path { get; init; }
    public byte Level { get; init; }
    public string Identifier { get; init; }
    public DateTime CreatedOn { get; init; }
}
