using WelveLia.AI.Services.Intelligence;

namespace WelveLia.AI.Services.Watcher;

/// <summary>
/// Spracuje obnovenie konverzácie po dokončení sledovanej úlohy.
/// </summary>
public interface IResumeOrchestrator
{
    /// <summary>
    /// Runs after a watched task finishes and produces the chat result for the resumed
    /// conversation.
    /// </summary>
    Task<IntelligenceChatResult> ProcessResumeAsync(
        IntelligenceOrchestratorRequest request,
        CancellationToken cancellationToken);
}
