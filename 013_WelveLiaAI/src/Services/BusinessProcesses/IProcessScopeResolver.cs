/*
 * Async contract that resolves the ProcessScope for one business process id.
 */
namespace WelveLia.AI.Services.BusinessProcesses;

public interface IProcessScopeResolver
{
    Task<ProcessScope> ResolveAsync(Guid businessProcessId, CancellationToken cancellationToken);
}
