/*
 * Keeps each AI assistant session as a tree of messages, where every message points to its parent
 * and the session records the active leaf. PrepareAsync checks ownership and turns a request into
 * a turn: a new question under the current leaf, a retry of a stored question, or a regeneration
 * of an answer. Retries and regenerations rebuild the request from the JSON saved with the
 * question. CompleteAsync later stores the answer and moves the active leaf only if that leaf has
 * not changed since the turn was prepared. SelectBranchAsync and ResolveBranchAsync walk the tree
 * to pick or read a path, and MoveAsync reorders a user's sessions.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.Gpt.Entities;
using WelveLia.Domain.Gpt.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.ViewModels.Intelligence;
using System.Text.Json;

namespace WelveLia.Services.AiAssistant.Conversations;

public sealed partial class AiConversationService
{
    /// <summary>
    /// When a request carries this sentinel, PrepareAsync only creates and saves the session
    /// without adding a question, and CreateSession gives the session the default name.
    /// </summary>
    private const string InitMessage = "__init__";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and the same options both
    /// write and read RequestContextJson, so stored requests round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly PSDatabaseContext db;

    public AiConversationService(PSDatabaseContext db)
    {
        this.db = db;
    }

    /// <summary>
    /// A missing, deleted or foreign session all throw the same UnauthorizedAccessException, so the
    /// caller gets one error for every case.
    /// </summary>
    public async Task<AiSession> GetOwnedSessionAsync(Guid sessionId, Guid userId, CancellationToken ct)
    {
        var session = await db.AiSessions.FirstOrDefaultAsync(
            item => item.Id == sessionId && item.CreatedBy == userId && item.DeletedOn == null,
            ct);

        return session ?? throw new UnauthorizedAccessException("The AI session is unavailable.");
    }

    public async Task<AiConversationTurn> PrepareAsync(
        IntelligenceHubRequest request,
        Guid sessionId,
        Guid userId,
        CancellationToken ct)
    {
        // Unlike GetOwnedSessionAsync, a missing session is not an error here: null means a new
        // session with sessionId will be created below, while another user's session is rejected.
        var session = await db.AiSessions.FirstOrDefaultAsync(item => item.Id == sessionId && item.DeletedOn == null, ct);
        if (session is not null && session.CreatedBy != userId)
            throw new UnauthorizedAccessException("The AI session is unavailable.");

        if (request.RetryUserMessageId is not null && request.RegenerateMessageId is not null)
            throw new ArgumentException("A request cannot retry a question and regenerate an answer together.", nameof(request));

        // Retry and regeneration return before any session is created, and both throw when the
        // session is null.
        if (request.RetryUserMessageId is Guid retryMessageId)
            return await PrepareQuestionRetryAsync(session, sessionId, retryMessageId, ct);

        if (request.RegenerateMessageId is Guid regenerateMessageId)
            return await PrepareRegenerationAsync(request, session, sessionId, regenerateMessageId, ct);

        session ??= CreateSession(request, sessionId, userId);
        // The init turn saves the newly created session, if any, and reports the current leaf
        // unchanged with no new question.
        if (request.Message == InitMessage)
        {
            await db.SaveChangesAsync(ct);
            return new AiConversationTurn(
                request,
                session.ActiveLeafMessageId,
                ParentLeafId: null,
                HasNewQuestion: false,
                ExpectedActiveLeafId: session.ActiveLeafMessageId);
        }

        // The client may supply the question id; the check spans all sessions, and a reused id
        // throws instead of adding a duplicate row.
        var questionId = request.UserMessageId ?? Guid.NewGuid();
        var questionExists = await db.AiSessionMessages.AnyAsync(item => item.Id == questionId, ct);
        if (questionExists)
            throw new ArgumentException("The message has already been submitted.");

        // The request is stored with its final id, so a later retry that deserializes
        // RequestContextJson gets the same UserMessageId back.
        request = request with { UserMessageId = questionId };
        // The parent is captured before the active leaf moves to the new question.
        var parentMessageId = session.ActiveLeafMessageId;
        db.AiSessionMessages.Add(new AiSessionMessage
        {
            Id = questionId,
            SessionId = sessionId,
            ParentMessageId = session.ActiveLeafMessageId,
            Role = AuthorRole.User,
            Message = request.Message,
            CreatedBy = userId,
            RequestContextJson = JsonSerializer.Serialize(request, JsonOptions)
        });
        session.ActiveLeafMessageId = questionId;
        await db.SaveChangesAsync(ct);

        return new AiConversationTurn(
            request,
            questionId,
            parentMessageId,
            HasNewQuestion: true,
            ExpectedActiveLeafId: questionId);
    }

    public async Task CompleteAsync(
        Guid sessionId,
        Guid answerId,
        Guid? leafId,
        string? text,
        string? blocksJson,
        Guid? expectedActiveLeafId,
        CancellationToken ct)
    {
        // No ownership check is made here, and an unknown session returns without saving anything.
        var session = await db.AiSessions.SingleOrDefaultAsync(item => item.Id == sessionId, ct);
        if (session is null) return;
        // The pending entry for the session is removed before the answer is saved.
        PendingTurns.TryRemove(sessionId, out _);

        // The answer's parent is the leafId the caller passes, not the current active leaf, so a
        // regenerated answer becomes a sibling under the same question.
        db.AiSessionMessages.Add(new AiSessionMessage
        {
            Id = answerId,
            SessionId = sessionId,
            ParentMessageId = leafId,
            Role = AuthorRole.Assistant,
            Message = text,
            BlocksJson = blocksJson,
            CreatedOn = DateTime.UtcNow
        });

        // Reads the active leaf again with AsNoTracking instead of trusting the tracked entity, so
        // a leaf change committed by another request is seen. For example, if ExpectedActiveLeafId
        // is Q1 but the user has switched to branch X, the answer is stored and the leaf stays X.
        var activeLeafId = await db.AiSessions
            .AsNoTracking()
            .Where(item => item.Id == sessionId)
            .Select(item => item.ActiveLeafMessageId)
            .SingleAsync(ct);
        // Two nulls compare equal, so a session with no leaf still advances when null was
        // expected.
        if (activeLeafId == expectedActiveLeafId)
            session.ActiveLeafMessageId = answerId;

        await db.SaveChangesAsync(ct);
    }

    public async Task SelectBranchAsync(Guid sessionId, Guid messageId, Guid userId, CancellationToken ct)
    {
        var session = await GetOwnedSessionAsync(sessionId, userId, ct);
        var nodes = await LoadTreeAsync(sessionId, ct);
        // Only live messages of this session count; any other id is reported as unavailable.
        if (nodes.All(item => item.Id != messageId))
            throw new UnauthorizedAccessException("The AI message is unavailable.");

        // Descends from the chosen message, taking the newest child at each step, by CreatedOn and
        // then Id. For example, if M has children A at 10:00 and B at 10:05, and B has child C,
        // the leaf becomes C. The visited set ends the walk if a cycle appears.
        var leaf = messageId;
        var visited = new HashSet<Guid>();
        while (visited.Add(leaf))
        {
            var child = nodes
                .Where(item => item.ParentMessageId == leaf)
                .OrderByDescending(item => item.CreatedOn)
                .ThenByDescending(item => item.Id)
                .FirstOrDefault();
            if (child is null) break;

            leaf = child.Id;
        }

        AiConversationBranch.Resolve(
            nodes.ToDictionary(item => item.Id, item => item.ParentMessageId),
            leaf);

        session.ActiveLeafMessageId = leaf;
        await db.SaveChangesAsync(ct);
    }

    public async Task MoveAsync(Guid sessionId, int direction, Guid userId, CancellationToken ct)
    {
        // Only one step up or down is allowed.
        if (direction is not -1 and not 1)
            throw new ArgumentException("Invalid movement direction.");

        var session = await GetOwnedSessionAsync(sessionId, userId, ct);
        // Only sessions in the same pinned group are reordered. Explicit SortOrder comes first,
        // with null sorted last, then the latest message time or the creation time, then Id.
        var sessions = await db.AiSessions
            .Where(item => item.CreatedBy == userId && item.DeletedOn == null && item.IsPinned == session.IsPinned)
            .OrderBy(item => item.SortOrder ?? int.MaxValue)
            .ThenByDescending(item => item.Messages.Max(message => (DateTime?)message.CreatedOn) ?? item.CreatedOn)
            .ThenBy(item => item.Id)
            .ToListAsync(ct);

        var currentIndex = sessions.FindIndex(item => item.Id == sessionId);
        var targetIndex = currentIndex + direction;
        // Nothing changes at either end of the list.
        if (currentIndex < 0 || targetIndex < 0 || targetIndex >= sessions.Count) return;

        (sessions[currentIndex], sessions[targetIndex]) = (sessions[targetIndex], sessions[currentIndex]);
        // The whole group is renumbered from 0, so after one move every session in it has an
        // explicit SortOrder. For example, moving B up in [A,B,C] gives [B,A,C] with 0,1,2.
        for (var i = 0; i < sessions.Count; i++)
            sessions[i].SortOrder = i;

        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<Guid>> ResolveBranchAsync(Guid sessionId, CancellationToken ct)
    {
        // No owner or deletion filter is applied, and an unknown session yields an empty list.
        var session = await db.AiSessions.FirstOrDefaultAsync(item => item.Id == sessionId, ct);
        if (session is null) return [];

        var nodes = await LoadTreeAsync(sessionId, ct);
        // With no active leaf, all live messages are returned in time order.
        if (session.ActiveLeafMessageId is null)
            return nodes.OrderBy(item => item.CreatedOn).ThenBy(item => item.Id).Select(item => item.Id).ToArray();

        return AiConversationBranch.Resolve(
            nodes.ToDictionary(item => item.Id, item => item.ParentMessageId),
            session.ActiveLeafMessageId);
    }

    private AiSession CreateSession(IntelligenceHubRequest request, Guid sessionId, Guid userId)
    {
        // The name is the first 100 characters of the message, so a 250-character question is cut
        // to 100.
        var name = request.Message == InitMessage || string.IsNullOrWhiteSpace(request.Message)
            ? "AI Assistant"
            : request.Message[..Math.Min(100, request.Message.Length)];

        var session = new AiSession
        {
            Id = sessionId,
            Name = name,
            CreatedBy = userId,
            CreatedOn = DateTime.UtcNow
        };

        // The session is only added here and is persisted by the caller's SaveChangesAsync.
        db.AiSessions.Add(session);
        return session;
    }

    /// <summary>
    /// A retry adds no message and leaves the active leaf alone; it resends the stored request
    /// under the existing question id.
    /// </summary>
    private async Task<AiConversationTurn> PrepareQuestionRetryAsync(
        AiSession? session,
        Guid sessionId,
        Guid questionId,
        CancellationToken ct)
    {
        if (session is null)
            throw new UnauthorizedAccessException("The AI session is unavailable.");

        var question = await db.AiSessionMessages.SingleOrDefaultAsync(
            item => item.Id == questionId
                && item.SessionId == sessionId
                && item.Role == AuthorRole.User
                && item.DeletedOn == null,
            ct)
            ?? throw new ArgumentException("The original question is unavailable.", nameof(questionId));

        if (question.RequestContextJson is null)
            throw new ArgumentException("The original request context is unavailable.", nameof(questionId));

        var request = JsonSerializer.Deserialize<IntelligenceHubRequest>(question.RequestContextJson, JsonOptions)
            ?? throw new InvalidOperationException("Invalid stored request context.");

        // The retry marker is set and the regenerate marker cleared, whatever the stored JSON
        // held.
        request = request with
        {
            RetryUserMessageId = question.Id,
            RegenerateMessageId = null,
            UserMessageId = question.Id
        };

        return new AiConversationTurn(
            request,
            question.Id,
            ParentLeafId: null,
            HasNewQuestion: false,
            ExpectedActiveLeafId: session.ActiveLeafMessageId);
    }

    /// <summary>
    /// The answer must be an assistant message with a parent; its question is the nearest user
    /// message found by FindNearest, starting from that parent.
    /// </summary>
    private async Task<AiConversationTurn> PrepareRegenerationAsync(
        IntelligenceHubRequest request,
        AiSession? session,
        Guid sessionId,
        Guid answerId,
        CancellationToken ct)
    {
        if (session is null)
            throw new UnauthorizedAccessException("The AI session is unavailable.");

        var answer = await db.AiSessionMessages.SingleOrDefaultAsync(
            item => item.Id == answerId
                && item.SessionId == sessionId,
            ct);
        if (answer is null || answer.Role != AuthorRole.Assistant || answer.ParentMessageId is null)
            throw new ArgumentException("This message cannot be regenerated.");

        var nodes = await LoadTreeAsync(sessionId, ct);
        var dictionaryNodes = nodes.ToDictionary(item => item.Id, item => item.ParentMessageId);
        var questions = nodes.Where(item => item.Role == AuthorRole.User).Select(item => item.Id).ToHashSet();
        var questionId = AiConversationBranch.FindNearest(dictionaryNodes, answer.ParentMessageId, questions)
            ?? throw new ArgumentException("This message cannot be regenerated.");

        // Loads the full question entity, because the projected tree nodes do not carry
        // RequestContextJson.
        var question = await db.AiSessionMessages.SingleAsync(
            item => item.Id == questionId && item.SessionId == sessionId,
            ct);
        if (question.RequestContextJson is null)
            throw new ArgumentException("The original request context is unavailable.");

        var storedRequest = JsonSerializer.Deserialize<IntelligenceHubRequest>(question.RequestContextJson, JsonOptions)
            ?? throw new InvalidOperationException("Invalid stored request context.");

        // The answer being replaced is recorded as RegenerateMessageId.
        storedRequest = storedRequest with
        {
            RegenerateMessageId = answerId,
            UserMessageId = question.Id
        };

        return new AiConversationTurn(
            storedRequest,
            question.Id,
            ParentLeafId: null,
            HasNewQuestion: false,
            ExpectedActiveLeafId: session.ActiveLeafMessageId);
    }

    /// <summary>
    /// Projects only the fields the tree walks need, for non-deleted messages, so a child of a
    /// deleted message refers to a parent that is not in the list.
    /// </summary>
    private Task<List<AiMessageNode>> LoadTreeAsync(Guid sessionId, CancellationToken ct)
    {
        return db.AiSessionMessages
            .Where(item => item.SessionId == sessionId && item.DeletedOn == null)
            .Select(item => new AiMessageNode(
                item.Id,
                item.ParentMessageId,
                item.Role,
                item.CreatedOn))
            .ToListAsync(ct);
    }

    private sealed record AiMessageNode(
        Guid Id,
        Guid? ParentMessageId,
        AuthorRole Role,
        DateTime CreatedOn);
}
