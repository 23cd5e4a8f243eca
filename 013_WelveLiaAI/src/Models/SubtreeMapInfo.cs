namespace WelveLia.AI.Models;

/// <summary>A map of a subtree of the map hierarchy; Depth counts from the subtree's root (0).</summary>
public sealed record SubtreeMapInfo
{
    public Guid MapId { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Notation { get; init; } = string.Empty;
    public byte Level { get; init; }
    public int Depth { get; init; }
}
