/*
 * Async contract that loads the MergedTraces for one business process id.
 */
using WelveLia.AI.Services.Ingestion;

namespace WelveLia.AI.Services.BusinessProcesses;

public interface IBusinessProcessTraceLoader
{
    Task<MergedTraces> LoadAsync(Guid businessProcessId, CancellationToken cancellationToken);
}
