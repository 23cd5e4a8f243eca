/*
 * Declares storage for AI session messages, which are written under a session id and a message id
 * and read back by message id alone.
 */
using WelveLia.Domain.Gpt.Entities;
using WelveLia.Domain.Gpt.Enums;

namespace WelveLia.Application.Interfaces.Ai;

public interface IAiMessageRepository
{
    Task SaveOrUpdateMessageAsync(
        Guid sessionId,
        Guid messageId,
        string message,
        MessageUpdateType updateType,
        AuthorRole role = AuthorRole.Assistant,
        CancellationToken cancellationToken = default);

    Task<AiSessionMessage> GetMessageAsync(Guid messageId, CancellationToken cancellationToken = default);

}
