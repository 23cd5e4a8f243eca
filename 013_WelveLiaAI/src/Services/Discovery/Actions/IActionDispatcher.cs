/*
 * Dispatches a batch of PigActionRequest items and returns a list of the same request type, not
 * ActionResult values.
 */
using WelveLia.AI.Models.Graph;

namespace WelveLia.AI.Services.Discovery.Actions;

public interface IActionDispatcher
{
    Task<IReadOnlyList<PigActionRequest>> DispatchAsync(
        IReadOnlyList<PigActionRequest> requests,
        CancellationToken cancellationToken);
}
