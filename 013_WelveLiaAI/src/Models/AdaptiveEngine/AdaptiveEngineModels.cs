namespace WelveLia.AI.Models.AdaptiveEngine;

public sealed class AdaptivePromptResult
{
    public string SystemPrompt { get; init; } = "";
    /// <summary>Layer name → what was applied (industry id, role id, "L2" …).</summary>
    public Dictionary<string, string> AppliedLayers { get; init; } = [];
    public string? ProgressiveSuggestion { get; init; }
}

public sealed class AdaptiveEngineResult
{
    public string AdaptedSystemPrompt { get; init; } = "";
    public WelveLia.AI.Models.Memory.ClientContext? ClientContext { get; init; }
    public string? ProgressiveSuggestion { get; init; }
    public Dictionary<string, string> AppliedLayers { get; init; } = [];
}

public sealed record IndustryContext(string IndustryId, string PromptFragment);

public sealed record RolePlaybook(string RoleId, string PromptFragment);

public sealed record FunctionContext(string FunctionId, string PromptFragment);

public sealed record MaturityGuidance(int Level, string PromptFragment);
