using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Interfaces.Ai;
using WelveLia.Domain.Gpt.Entities;
using WelveLia.Domain.Gpt.Enums;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Repositories;

/// <summary>
/// AI session messages in the server's database: a new id adds the message; a known one gets the
/// text appended or replaced.
/// </summary>
public class AiMessageRepository(PSDatabaseContext db) : IAiMessageRepository
{
    public async Task SaveOrUpdateMessageAsync(Guid sessionId, Guid messageId, string message, MessageUpdateType updateType,
        AuthorRole role = AuthorRole.Assistant, CancellationToken cancellationToken = default)
    {
        var row = await db.AiSessionMessages.FirstOrDefaultAsync(item => item.Id == messageId, cancellationToken);
        if (row is null)
            db.AiSessionMessages.Add(new AiSessionMessage { Id = messageId, SessionId = sessionId, Message = message, Role = role });
        else
            row.Message = updateType == MessageUpdateType.Append ? row.Message + message : message;
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task<AiSessionMessage> GetMessageAsync(Guid messageId, CancellationToken cancellationToken = default) =>
        await db.AiSessionMessages.AsNoTracking().SingleAsync(item => item.Id == messageId, cancellationToken);
}
