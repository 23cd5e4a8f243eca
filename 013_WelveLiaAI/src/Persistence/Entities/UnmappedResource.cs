using WelveLia.AI.Models.Audit;
using WelveLia.AI.Models.Ocel;

namespace WelveLia.AI.Persistence.Entities;

/// Raw resource value from an event log that has no identity mapping yet, with an optional suggested employee.
public sealed class UnmappedResource : IHasCreatedAt
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string SourceSystem { get; set; } = string.Empty;
    public string SourceContextKey { get; set; } = string.Empty;
    public string RawResource { get; set; } = string.Empty;
    /// <summary>
    /// Occurrences counts how often RawResource was seen between FirstSeenAt and LastSeenAt.
    /// ResolvedAt stays null until the resource is resolved.
    /// </summary>
    public long Occurrences { get; set; }
    public DateTimeOffset FirstSeenAt { get; set; }
    public DateTimeOffset LastSeenAt { get; set; }
    public string? SuggestedEmployeeRowId { get; set; }
    public float? SuggestedConfidence { get; set; }
    public IdentityMatchMethod? SuggestedMethod { get; set; }
    public DateTimeOffset? ResolvedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
