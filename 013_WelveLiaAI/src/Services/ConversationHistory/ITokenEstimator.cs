using Microsoft.Extensions.AI;

namespace WelveLia.AI.Services.ConversationHistory;

/// <summary>
/// Cheap, offline token estimation for conversation-window sizing. No LLM calls.
/// </summary>
public interface ITokenEstimator
{
    int EstimateTokens(string text);
    int EstimateTokens(ChatMessage message);
    int EstimateTokens(IEnumerable<ChatMessage> messages);
    int GetContextWindowSize(string modelId);
    /// <summary>
    /// Held back from the context window for the reply. For example, a 128000 window with 4000
    /// reserved leaves 124000 for messages.
    /// </summary>
    int ReservedForResponse { get; }
}
