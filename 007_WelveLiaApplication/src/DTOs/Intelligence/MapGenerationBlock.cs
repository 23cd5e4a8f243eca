namespace WelveLia.Application.DTOs.Intelligence;

/// <summary>A map generated for the chat: where it landed and how many operations built it.</summary>
public sealed record MapGenerationBlock : AiBlock
{
    public Guid? MapId { get; init; }
    public Guid? BranchId { get; init; }
    public int OperationCount { get; init; }
}
