namespace WelveLia.ApiControllers.Ai;

// ─── Inputs ───────────────────────────────────────────────────────────────────

/// <summary>
/// Input for starting an agent run.
/// </summary>
public sealed record StartAgentRunInput(
    string SkillId,
    string? EntryPoint,
    string? TriggerPayload,
    string? IdempotencyToken,
    string? SubAgentPolicy);

/// <summary>
/// Input for cancelling an agent run.
/// </summary>
public sealed record CancelAgentRunInput(string? Reason);
