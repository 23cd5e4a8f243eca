using WelveLia.Application.DTOs.ProcessModeling.Map;

namespace WelveLia.Application.DTOs.Intelligence;

/// <summary>A process map built for the user, shown as a map block.</summary>
public sealed record ProcessMapBlock : AiBlock
{
    public string? Title { get; init; }
    public string? Notation { get; init; }
    public MapDto? Map { get; init; }
}
