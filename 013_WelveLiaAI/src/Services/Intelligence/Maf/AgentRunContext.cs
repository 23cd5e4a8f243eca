namespace WelveLia.AI.Services.Intelligence.Maf;

/// <summary>
/// Per-request mutable accumulator под провенанс + cost-лог одного MAF-агент-прогона.
/// </summary>
public sealed class AgentRunContext
{
    /// <summary>RunId (AgentSession.Id) записан до старта прогона. Нельзя менять после.</summary>
    public Guid RunId { get; private set; }

    // Model snapshot — заполняется на первом LLM-вызове, для записи
    // в AgentRun-столбцы ModelId / Provider / InstructionsHash.
    public string? ModelId { get; set; }
    public string? Provider { get; set; }
    public string? InstructionsHash { get; set; }

    // Counters — увеличиваются по ходу прогона и читаются записывателем после
    // IsComplete для записи LlmCallCount / ToolCallCount.
    public int LlmCallCount { get; set; }
    /// <summary>
    /// Counts only tool calls newly captured by AuditTrailChatClient. Calls skipped as duplicates
    /// are not counted.
    /// </summary>
    public int ToolCallCount { get; set; }

    // Токены (InputTokens / OutputTokens + CacheReadTokens /
    // CacheWriteTokens через AdditionalCounts). Считаются только там, где
    // базовый провайдер выдаёт Usage.
    public int InputTokens { get; set; }
    /// <summary>
    /// Token totals are summed over every LlmCall of the run. A response without Usage adds 0.
    /// </summary>
    public int OutputTokens { get; set; }
    public int CacheReadTokens { get; set; }
    public int CacheWriteTokens { get; set; }

    /// <summary>
    /// Сбросить per-request state. ВНИМАНИЕ: per-end-to-end scope, поэтому
    /// concurrent runs по одному scope ИСПОЛЬЗОВАТЬ ЗАПРЕЩЕНО (один мутабельный контейнер).
    /// </summary>
    public void BeginRun(Guid runId)
    {
        // Call once before each run. Clearing the two id sets matters too: ids left from an
        // earlier run would otherwise suppress entries in this one.
        RunId = runId;
        ModelId = null;
        Provider = null;
        InstructionsHash = null;
        LlmCallCount = 0;
        ToolCallCount = 0;
        InputTokens = 0;
        OutputTokens = 0;
        CacheReadTokens = 0;
        CacheWriteTokens = 0;
        CapturedToolCallIds.Clear();
        CapturedToolResultIds.Clear();
    }

    /// <summary>
    /// Множество ToolCallId (или имён, если ToolCallId отсутствует), которые
    /// <see cref="AuditTrailChatClient"/> уже записал через
    /// <see cref="IAgentAuditWriter.AppendAsync"/>. Bespoke writer (Transformation
    /// и др.) читает его вместе с <see cref="CapturedToolResultIds"/>, чтобы НЕ
    /// дублировать записи.
    /// </summary>
    public HashSet<string> CapturedToolCallIds { get; } = new();

    /// <summary>Аналог <see cref="CapturedToolCallIds"/> для ToolResult-entry.</summary>
    public HashSet<string> CapturedToolResultIds { get; } = new();
}
