/*
 * Compiles a free-text utterance, with a graph snapshot and field context, into an intent result.
 */
using WelveLia.AI.Models.Intelligence;

namespace WelveLia.AI.Services.Intelligence.GraphCopilot;

public interface IGraphIntentCompiler
{
    Task<GraphIntentResult> CompileAsync(
        string utterance, GraphSnapshot snapshot, GraphFieldContext context, CancellationToken cancellationToken);
}
