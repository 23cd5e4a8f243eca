namespace WelveLia.AI.Services.Discovery;

public interface IDiscoveryContextStore
{
    /// <summary>
    /// Synchronous. Get returns a non-nullable context, so a missing id cannot be reported as null.
    /// </summary>
    void Save(DiscoveryContext context);
    DiscoveryContext Get(Guid contextId);

    /// <summary>The stored context, or null when it is unknown or expired.</summary>
    Task<DiscoveryContext?> GetAsync(Guid contextId, CancellationToken cancellationToken) =>
        Task.FromResult<DiscoveryContext?>(Get(contextId));

    /// <summary>The context's module results, or null when the context is unknown or expired.</summary>
    Task<IReadOnlyList<WelveLia.AI.Models.Discovery.DiscoveryModuleResult>?> GetInsightsAsync(Guid contextId, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<WelveLia.AI.Models.Discovery.DiscoveryModuleResult>?>(Get(contextId)?.ModuleResults.Values.OrderBy(r => r.ModuleName, StringComparer.Ordinal).ToList());

    /// <summary>Revision of the context's layout: the completion time in ticks, null while it runs.</summary>
    Task<long?> GetLayoutRevisionAsync(Guid contextId, CancellationToken cancellationToken) =>
        Task.FromResult(Get(contextId)?.CompletedAt?.Ticks);
}
