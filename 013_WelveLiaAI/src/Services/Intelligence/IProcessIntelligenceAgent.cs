/*
 * Handles a user message against an intelligence context, either as one response or as a stream of
 * chunks. It also estimates the tokens of the tool schema and of the current message for a page,
 * using a token estimator the caller passes in.
 */
using Microsoft.Extensions.AI;
using WelveLia.AI.Models.Intelligence;

namespace WelveLia.AI.Services.Intelligence;

public interface IProcessIntelligenceAgent
{
    int EstimateToolSchemaTokens(string pageId, WelveLia.AI.Services.ConversationHistory.ITokenEstimator tokenEstimator);
    int EstimateCurrentMessageTokens(string pageId, string userMessage, WelveLia.AI.Services.ConversationHistory.ITokenEstimator tokenEstimator);
    Task<IntelligenceResponse> ProcessMessageAsync(
        IntelligenceContext context,
        string userMessage,
        IReadOnlyList<ChatMessage>? conversationHistory = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The streaming path takes a ConversationWindow, while ProcessMessageAsync takes an optional
    /// flat list of chat messages.
    /// </summary>
    IAsyncEnumerable<IntelligenceStreamChunk> ProcessMessageStreamingAsync(
        IntelligenceContext context,
        string userMessage,
        WelveLia.AI.Services.ConversationHistory.ConversationWindow conversationWindow,
        CancellationToken cancellationToken = default);
}
