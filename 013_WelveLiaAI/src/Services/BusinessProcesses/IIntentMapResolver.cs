/*
 * Resolves an IntentMapResolution for a business process id and an object type string.
 */
namespace WelveLia.AI.Services.BusinessProcesses;

public interface IIntentMapResolver
{
    Task<IntentMapResolution> ResolveAsync(Guid businessProcessId, string objectType, CancellationToken cancellationToken = default);
}
