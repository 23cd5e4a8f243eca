/*
 * Stores and reads AI chat sessions and their messages through one EF Core context. It loads
 * recent non-system, undeleted messages oldest first, reads sessions by key, records a summary
 * with its cutoff message, and converts chat messages into entities before saving them together.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.AI;
using WelveLia.AI.Services.ConversationHistory;
using WelveLia.Domain.Gpt.Entities;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Infrastructure.Ai;

public sealed class ConversationHistoryStore : IConversationHistoryStore
{
    private PSDatabaseContext _dbContext;

    public ConversationHistoryStore(PSDatabaseContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<List<AiSessionMessage>> LoadMessagesAsync(Guid sessionId, int limit, CancellationToken ct)
    {
        // Takes the newest `limit` messages by sorting descending, then re-sorts them ascending;
        // for example, limit 2 over messages at t1, t2 and t3 returns t2 then t3.
        var messages = await _dbContext.AiSessionMessages
            .Where(message => message.SessionId == sessionId
                && message.Role != WelveLia.Domain.Gpt.Enums.AuthorRole.System
                && message.DeletedOn == null)
            .OrderByDescending(message => message.CreatedOn)
            .Take(limit)
            .OrderBy(message => message.CreatedOn)
            .ToListAsync(ct);

        return messages;
    }

    public async Task<AiSession?> GetSessionAsync(Guid sessionId, CancellationToken ct)
    {
        var session = await _dbContext.AiSessions.FindAsync([sessionId], ct);
        return session;
    }

    public async Task UpdateSessionSummaryAsync(Guid sessionId, string summary,
        Guid summaryUpToMessageId, CancellationToken ct)
    {
        var session = await _dbContext.AiSessions.FindAsync([sessionId], ct);
        // An unknown session id is ignored, and nothing is saved.
        if (session != null)
        {
            session.ConversationSummary = summary;
            session.SummaryUpToMessageId = summaryUpToMessageId;
            await _dbContext.SaveChangesAsync(ct);
        }
    }

    public async Task SaveMessagesAsync(Guid sessionId, IEnumerable<ChatMessage> messages,
        CancellationToken ct)
    {
        foreach (var message in messages)
        {
            var entity = ConversationMessageSerializer.ToEntity(message, sessionId);
            _dbContext.AiSessionMessages.Add(entity);
        }

        // One save after all the adds writes the whole batch at once.
        await _dbContext.SaveChangesAsync(ct);
    }
}
