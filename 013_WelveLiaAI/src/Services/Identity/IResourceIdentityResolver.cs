namespace WelveLia.AI.Services.Identity;

// Resolver for OCEL resource values.
public interface IResourceIdentityResolver
{
    // Returns rawResource → employeeRowId for resources that resolved.
    // Unresolved resources are absent from the returned dictionary (caller decides how to record them).
    Task<IReadOnlyDictionary<string, string>> ResolveBatchAsync(
        string sourceSystem,
        string sourceContextKey,
        IReadOnlyCollection<RawResourceOccurrence> uniqueResources,
        CancellationToken cancellationToken);
}
