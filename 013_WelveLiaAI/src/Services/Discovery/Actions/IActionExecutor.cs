/*
 * Per-action-type executor that exposes its ActionType key, a default tier, and text describing
 * itself and its parameters, and then turns one PigActionRequest into an ActionResult.
 */
using WelveLia.AI.Models.Graph;

namespace WelveLia.AI.Services.Discovery.Actions;

public interface IActionExecutor
{
    string ActionType { get; }
    string DefaultTier { get; }
    string Description { get; }
    string ParametersDescription { get; }

    Task<ActionResult> ExecuteAsync(PigActionRequest request, CancellationToken cancellationToken);
}
