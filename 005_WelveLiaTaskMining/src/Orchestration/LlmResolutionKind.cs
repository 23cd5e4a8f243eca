namespace WelveLia.TaskMining.Orchestration;

/// <summary>
/// Three-way outcome of resolving a chat (LLM) client.
/// </summary>
public enum LlmResolutionKind
{
    /// <summary>A working client was resolved.</summary>
    Ready,

    /// <summary>No AI connection is configured.</summary>
    NotConfigured,

    /// <summary>A connection exists but its provider kind is not supported.</summary>
    Unsupported,
}
