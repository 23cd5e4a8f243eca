using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Models.Interaction;
using WelveLia.ViewModels.Intelligence;

namespace WelveLia.Services.AiAssistant.Conversations;

/// <summary>A chat question to answer as <paramref name="AnswerId"/> under <paramref name="BranchLeafId"/>.</summary>
public sealed record AiConversationTurnRequest(Guid SessionId, Guid UserId, Guid AnswerId, Guid RequestId,
    string Message, AiInteractionAction Action, Guid? BranchLeafId);

/// <summary>The branch leaf asked for is not a message of the session.</summary>
public sealed class AiConversationTurnConflictException(string message) : InvalidOperationException(message);

public sealed partial class AiConversationService
{
    private sealed record PendingTurn(Guid AnswerId, AiConversationTurn Turn, bool Cancellable);

    /// <summary>The turn being answered per session; no table holds it.</summary>
    private static readonly ConcurrentDictionary<Guid, PendingTurn> PendingTurns = new();

    /// <summary>Moves the session to the requested branch leaf, records the question under it and
    /// keeps the turn as the session's pending one.</summary>
    public async Task<AiConversationTurn> PrepareTurnAsync(AiConversationTurnRequest request, CancellationToken ct)
    {
        var session = await GetOwnedSessionAsync(request.SessionId, request.UserId, ct);
        if (request.BranchLeafId is Guid leaf && leaf != session.ActiveLeafMessageId)
        {
            if (!await db.AiSessionMessages.AnyAsync(m => m.Id == leaf && m.SessionId == request.SessionId, ct))
                throw new AiConversationTurnConflictException("The branch leaf is not in the session.");
            session.ActiveLeafMessageId = leaf;
        }

        var turn = await PrepareAsync(new IntelligenceHubRequest
        {
            SessionId = request.SessionId.ToString(),
            Message = request.Message,
            RequestId = request.RequestId,
            Interaction = new AiInteractionContext { Action = request.Action }
        }, request.SessionId, request.UserId, ct);
        PendingTurns[request.SessionId] = new(request.AnswerId, turn, false);
        return turn;
    }

    /// <summary>Lets the pending answer be cancelled while it is generated.</summary>
    public Task<AiConversationTurn> EnableSynchronousCancellationAsync(Guid sessionId, Guid answerId, CancellationToken ct)
    {
        if (!PendingTurns.TryGetValue(sessionId, out var pending) || pending.AnswerId != answerId)
            throw new InvalidOperationException("No pending turn for this answer.");
        PendingTurns[sessionId] = pending with { Cancellable = true };
        return Task.FromResult(pending.Turn);
    }

    /// <summary>Drops the session's pending turn when it is the cancellable one for this answer.</summary>
    public Task CancelAsync(Guid sessionId, Guid answerId, long answerVersion, CancellationToken ct)
    {
        if (PendingTurns.TryGetValue(sessionId, out var pending) && pending.AnswerId == answerId && pending.Cancellable)
            PendingTurns.TryRemove(KeyValuePair.Create(sessionId, pending));
        return Task.CompletedTask;
    }
}
