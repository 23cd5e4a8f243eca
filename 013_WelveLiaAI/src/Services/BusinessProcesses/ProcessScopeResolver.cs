/*
 * Loads a process's cached scope settings and turns them into a ProcessScope with an object type,
 * a classic-mode flag and a set of event types.
 */
namespace WelveLia.AI.Services.BusinessProcesses;

/// <summary>
/// Определяет скоуп процесса по его настройкам из кеша: объектный тип идентификатора кейса
/// и набор типов событий процесса.
/// </summary>
public sealed class ProcessScopeResolver : IProcessScopeResolver
{
    private readonly BusinessProcessScopeCache cache;

    public ProcessScopeResolver(BusinessProcessScopeCache scopeCache)
    {
        cache = scopeCache;
    }

    public async Task<ProcessScope> ResolveAsync(Guid businessProcessId, CancellationToken cancellationToken)
    {
        BusinessProcessScope scope =
            await cache.GetOrLoadAsync(businessProcessId, cancellationToken);

        string objectType = scope.CaseIdentifierObjectType;
        // An empty type or the literal "Case" means the classic case-based scope, not an object
        // scope.
        bool objectScopeActive = !string.IsNullOrEmpty(objectType) && objectType != "Case";
        // Ordinal comparison makes event types case-sensitive and merges duplicates.
        HashSet<string> eventTypes = scope.EventTypes.Select(eventType => eventType.EventType)
            .ToHashSet(StringComparer.Ordinal);

        if (!objectScopeActive && eventTypes.Count == 0)
        {
            return ProcessScope.ClassicDefault;
        }

        // The flag is true only in classic mode. For example, "Order" gives ("Order", false,
        // types), while "Case" with types {A} gives ("Case", true, {A}).
        return new ProcessScope(
            objectScopeActive ? objectType : "Case",
            !objectScopeActive,
            eventTypes);
    }
}
