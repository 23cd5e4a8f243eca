namespace WelveLia.AI.Services.Discovery;

public interface IDiscoveryContextStore
{
    /// <summary>
    /// Synchronous. Get returns a non-nullable context, so a missing id cannot be reported as null.
    /// </summary>
    void Save(DiscoveryContext context);
    DiscoveryContext Get(Guid contextId);
}
