using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Models.Ocpm;

namespace WelveLia.AI.Services.Ocpm;

/// <summary>
/// Reader for OCPM overview analytics: object-type summaries, object-centric DFG,
/// per-type lifecycle models, interactions and object history.
/// </summary>
public interface IOcpmAggregateReader
{
    /// <summary>
    /// Scoped like the other aggregate reads. Object history and id paging take a process id and an
    /// object type instead of a scope.
    /// </summary>
    Task<OcDfg> GetOcDfgAsync(OcelAggregateScope scope, CancellationToken cancellationToken = default);

    /// <summary>
    /// One summary per object type in the scope. Lifecycles also need, for each type, the name of
    /// the attribute that holds its status. GetObjectIdsAsync returns at most limit ids per page.
    /// </summary>
    Task<IReadOnlyList<ObjectTypeSummary>> GetObjectTypeSummariesAsync(OcelAggregateScope scope, CancellationToken cancellationToken = default);

    /// <param name="stateAttributeByType">Which per-type attribute
    /// contains the status.</param>
    Task<IReadOnlyList<ObjectLifecycleModel>> GetObjectLifecyclesAsync(
        OcelAggregateScope scope,
        IReadOnlyDictionary<string, string> stateAttributeByType,
        CancellationToken cancellationToken = default);

    /// <summary>Object-type interactions.</summary>
    Task<ObjectTypeInteractions> GetObjectInteractionsAsync(OcelAggregateScope scope, CancellationToken cancellationToken = default);

    /// <summary>History of one object: the events it participated in.</summary>
    Task<IReadOnlyList<OcelEvent>> GetObjectHistoryAsync(
        Guid businessProcessId,
        string objectType,
        string objectId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Distinct ids of one object type, optionally narrowed to events carrying an id from at
    /// least one of <paramref name="sourceSystems"/>. Returns one page of at most
    /// <paramref name="limit"/> ids.
    /// </summary>
    Task<ObjectIdPage> GetObjectIdsAsync(
        Guid businessProcessId,
        string objectType,
        IReadOnlyCollection<string> sourceSystems,
        int limit,
        CancellationToken cancellationToken = default);
}
