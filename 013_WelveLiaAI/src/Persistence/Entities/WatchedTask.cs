using WelveLia.Domain.Common.Interfaces;

namespace WelveLia.AI.Persistence.Entities;

/// Row for watching an external task during polling.
/// ConversationId is kept as a deliberately-unconstrained historical reference (no FK).
public sealed class WatchedTask : IConcurrencyVersion
{
    public Guid Id { get; set; }
    /// Column name is taskType (the external system has different tasks of different systems).
    public string TaskType { get; set; } = string.Empty;
    /// What the user is working in — no FK, kept for the
    /// restart-resume fallback path in WorkTableStore.TryFallbackCompletionAsync.
    public Guid ConversationId { get; set; }
    public string ExternalTaskId { get; set; } = string.Empty;
    public string Status { get; set; } = "active";  // active | completed
    public string UserId { get; set; } = string.Empty;
    public string? ClaimedBy { get; set; }            // leader instance id
    /// <summary>
    /// ClaimedUntil bounds the claim recorded in ClaimedBy. Both are null on a row that no instance
    /// has claimed.
    /// </summary>
    public DateTime? ClaimedUntil { get; set; }
    /// <summary>
    /// NextCheckAt is non-nullable, so every row carries a next polling time.
    /// </summary>
    public DateTime NextCheckAt { get; set; }
    public string? PageId { get; set; }               // custom table: aggregated page for lazy-create
    public DateTime CreatedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public Guid? DiscoveryContextId { get; set; }
    public long ConcurrencyVersion { get; set; }
}
