using Microsoft.Extensions.AI;

namespace WelveLia.AI.Services.ConversationHistory;

/// <summary>
/// Orchestrates loading a session's history, rolling summary and token math into a
/// bounded, temporally-tiered conversation window ready for the LLM.
/// </summary>
public interface IConversationWindowManager
{
    /// <summary>
    /// Builds the window for <paramref name="sessionId"/>. A missing session yields an
    /// empty window (<c>FullMessageCount == 0</c>) rather than throwing, so callers can
    /// treat it as "start fresh". Thread-safe across concurrent requests.
    /// </summary>
    Task<ConversationWindow> BuildWindowAsync(Guid sessionId, ConversationWindowOptions options, CancellationToken ct = default);
}
