/*
 * Builds a ProcessGraph asynchronously from no input other than a cancellation token.
 */
using WelveLia.Domain.TaskRecorder.Entities.ProcessGraph;

namespace WelveLia.Services.TaskMining.GraphBuilders;

public interface IProcessGraphBuilder
{
    Task<ProcessGraph> BuildAsync(CancellationToken cancellationToken);
}
