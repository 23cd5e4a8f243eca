namespace WelveLia.AI.Models.Memory;

/// <summary>How sensitive a memory text is: whether it may be stored, and why not.</summary>
public sealed record MemoryClassification(bool IsSensitive, string? Reason = null);
