namespace WelveLia.AI.Services.Intelligence.Maf;

/// <summary>What starts a MAF agent session: the agent, its process, who and from where, and the trigger.</summary>
public sealed record MafAgentStartInput
{
    public required string AgentId { get; init; }
    public required Guid BusinessProcessId { get; init; }
    public required Guid ActorUserId { get; init; }
    public required string EntryPoint { get; init; }
    public string? TriggerPayload { get; init; }
    /// <summary>A second start with the same token returns the first session.</summary>
    public string? IdempotencyToken { get; init; }
}
