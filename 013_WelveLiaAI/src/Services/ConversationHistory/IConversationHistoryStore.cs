using Microsoft.Extensions.AI;
using WelveLia.Domain.Gpt.Entities;

namespace WelveLia.AI.Services.ConversationHistory;

/// <summary>
/// Single point of database access for chat-session history.
/// </summary>
public interface IConversationHistoryStore
{
    /// <summary>Most-recent-first-to-be-replayed: returns the latest <paramref name="limit"/> non-tool messages, oldest first.</summary>
    Task<List<AiSessionMessage>> LoadMessagesAsync(Guid sessionId, int limit, CancellationToken ct);

    /// <summary>Loads the session row (without its messages). Null when the session does not exist.</summary>
    Task<AiSession?> GetSessionAsync(Guid sessionId, CancellationToken ct);

    /// <summary>Tracked-entity update — no <c>AiSessionMessage</c> is ever loaded in the process.</summary>
    Task UpdateSessionSummaryAsync(Guid sessionId, string summary, Guid summaryUpToMessageId, CancellationToken ct);

    /// <summary>
    /// Persists a batch of messages to an existing session.
    /// Assigns a monotonic <c>SortOrder</c> continuing from the current maximum.
    /// </summary>
    Task SaveMessagesAsync(Guid sessionId, IEnumerable<ChatMessage> messages, CancellationToken ct);
}
