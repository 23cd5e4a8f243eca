/*
 * Executes a PigDirective, given its DirectiveEvalResult, and returns a string result.
 */
using WelveLia.AI.Models.Graph;

namespace WelveLia.AI.Services.Discovery.Directives;

public interface IActionEngine
{
    Task<string> ExecuteAsync(
        PigDirective directive,
        DirectiveEvalResult result,
        CancellationToken cancellationToken);
}
