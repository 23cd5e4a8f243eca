/*
 * Async contract that turns a business process id and optional from/to bounds into an
 * AnalysisScope.
 */
using WelveLia.AI.Models.BusinessProcesses;

namespace WelveLia.AI.Services.BusinessProcesses;

public interface IAnalysisScopeResolver
{
    Task<AnalysisScope> ResolveAsync(Guid businessProcessId, DateTime? from, DateTime? to, CancellationToken cancellationToken = default);
}
