using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.Identity;

/// <summary>
/// A row is identified by sourceSystem, sourceContextKey and rawResource together. Upsert and
/// resolve must pass the same triple to reach the same row.
/// </summary>
public interface IUnmappedResourceService
{
    // Inserts a new pending row or increments OccurrencesCount on an existing pending row.
    Task UpsertAsync(
        string sourceSystem,
        string sourceContextKey,
        string rawResource,
        long occurrencesDelta,
        string? suggestedEmployeeRowId,
        float? suggestedConfidence,
        IdentityMatchMethod? suggestedMethod,
        CancellationToken cancellationToken);

    // Used after admin confirms a mapping that resolves a pending row.
    Task MarkResolvedAsync(string sourceSystem, string sourceContextKey, string rawResource, CancellationToken cancellationToken);
    /// <summary>
    /// take limits how many pending rows come back. CountPendingAsync gives the full total.
    /// </summary>
    Task<IReadOnlyList<UnmappedResource>> ListPendingAsync(int take, CancellationToken cancellationToken);
    Task<UnmappedResource?> GetByIdAsync(Guid id, CancellationToken cancellationToken);
    Task<int> CountPendingAsync(CancellationToken cancellationToken);
}
