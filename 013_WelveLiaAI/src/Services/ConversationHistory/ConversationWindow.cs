/*
 * Holds the history prepared for a model call: an optional summary, the messages kept, and their
 * estimated token count.
 */
using Microsoft.Extensions.AI;

namespace WelveLia.AI.Services.ConversationHistory;

public sealed record ConversationWindow
{
    public string? Summary { get; init; }
    public required IReadOnlyList<ChatMessage> Messages { get; init; }
    public int EstimatedTokens { get; init; }
    public bool WasSummarized { get; init; }
}
