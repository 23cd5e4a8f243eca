namespace WelveLia.AI.Models.TokenTracking;

/// <summary>One LLM call's token count, for usage statistics and budgets.</summary>
public class AiTokenUsage
{
    public Guid Id { get; set; }
    public string OperationType { get; set; } = string.Empty;
    public string? UserId { get; set; }
    public string? SessionId { get; set; }
    public string Provider { get; set; } = string.Empty;
    public string? ModelId { get; set; }
    public int InputTokens { get; set; }
    public int OutputTokens { get; set; }
    public int TotalTokens { get; set; }
    public long ExecutionTimeMs { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>Monthly token limit for a scope ("global" or "user" with ScopeId).</summary>
public class AiTokenBudget
{
    public Guid Id { get; set; }
    public string Scope { get; set; } = string.Empty;
    public string? ScopeId { get; set; }
    public long MonthlyLimitTokens { get; set; }
    public int AlertThresholdPercent { get; set; }
    public bool IsHardLimit { get; set; }
    public bool IsActive { get; set; }
}
