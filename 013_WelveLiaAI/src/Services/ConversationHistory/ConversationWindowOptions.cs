/*
 * Holds the token budget inputs for building a conversation window, along with the model and
 * optionally the current message's id.
 */
namespace WelveLia.AI.Services.ConversationHistory;

public sealed record ConversationWindowOptions
{
    public required string ModelId { get; init; }
    public int MaxHistoryTokens { get; init; }
    public int SystemPromptTokens { get; init; }
    public int ToolSchemaTokens { get; init; }
    public int CurrentMessageTokens { get; init; }
    public Guid? CurrentMessageId { get; init; }
}
