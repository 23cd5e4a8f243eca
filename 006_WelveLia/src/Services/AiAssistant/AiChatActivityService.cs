/*
 * Tracks AI chat activity for one session (status, unread flag, a version counter and the request,
 * generation and response ids) as a JSON object under a fixed key in the session's StateJson
 * column, and pushes each persisted change to the owner over SignalR. Most changes go through
 * ChangeAsync, which reads the session, applies a transition and writes with a compare-and-swap
 * UPDATE keyed on the JSON it read, retrying on a race. CompleteResponseAsync instead row-locks
 * the session in a transaction, runs the caller's save, checks the assistant message exists and
 * then writes Completed. BeginAsync sets Processing and ids that FinishAsync or
 * CompleteResponseAsync must match, and MarkReadAsync clears the unread flag for the current
 * response.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.Gpt;
using WelveLia.Domain.Gpt.Entities;
using WelveLia.Domain.Gpt.Enums;
using WelveLia.Hubs;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Services.AiAssistant;

public sealed class AiChatActivityService
{
    private readonly PSDatabaseContext _db;
    private readonly IHubContext<ActionHub> _hub;

    /// <summary>
    /// Property name inside StateJson; jsonb_set replaces only this key, so other keys in the
    /// column survive every write.
    /// </summary>
    private const string StateKey = "chatActivity.v1";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the same options serialize
    /// and deserialize, so stored state round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Defaults describe a session with no stored activity. Each accepted transition raises
    /// ActivityVersion by one, and checked arithmetic throws OverflowException rather than wrapping
    /// at long.MaxValue.
    /// </summary>
    private sealed record ActivityState(
        bool HasUnreadMessages = false,
        long ActivityVersion = 0,
        Guid? RequestId = null,
        Guid? ResponseId = null,
        Guid? GenerationId = null);

    public AiChatActivityService(PSDatabaseContext db, IHubContext<ActionHub> hub)
    {
        _db = db;
        _hub = hub;
    }

    /// <summary>
    /// Builds the DTO from an already loaded session with no database access; blank or missing
    /// state yields version 0 and nothing unread.
    /// </summary>
    public static AiChatActivityDto Snapshot(AiSession session)
    {
        var (state, _) = ReadState(session.StateJson);

        return ToSnapshot(session.Id, session.Status, state);
    }

    public async Task<AiChatActivityDto> GetAsync(Guid sessionId, Guid ownerId, CancellationToken ct)
    {
        var session = await GetOwnedAsync(sessionId, ownerId, ct);

        return Snapshot(session);
    }

    public async Task<AiChatActivityDto> CompleteResponseAsync(
        Guid sessionId,
        Guid ownerId,
        Guid requestId,
        Guid generationId,
        Guid responseId,
        Func<CancellationToken, Task> saveResponse,
        CancellationToken ct)
    {
        AiChatActivityDto snapshot;

        await using (var transaction = await _db.Database.BeginTransactionAsync(ct))
        {
            // FOR UPDATE holds the row until commit or rollback, serializing completions of one
            // session; competing UPDATEs from ChangeAsync wait and then fail their JSON comparison
            // and retry.
            await _db.Database.ExecuteSqlInterpolatedAsync($"""
                SELECT "Id" FROM "BusinessKit"."AiSessions"
                WHERE "Id" = {sessionId} AND "CreatedBy" = {ownerId} AND "DeletedOn" IS NULL
                FOR UPDATE
                """, ct);
            var session = await GetOwnedAsync(sessionId, ownerId, ct);
            // expectedJson still guards the later write even though the row is locked.
            var (state, expectedJson) = ReadState(session.StateJson);

            // A stale completion (not Processing, or ids replaced by a newer BeginAsync) returns
            // the current snapshot without calling saveResponse or publishing; the uncommitted
            // transaction is disposed.
            if (session.Status != AiCallbackStatus.Processing
                || state.RequestId != requestId
                || state.GenerationId != generationId)
            {
                return ToSnapshot(sessionId, session.Status, state);
            }

            await saveResponse(ct);

            // If the message is missing, deleted or not from the assistant, the exception disposes
            // the transaction uncommitted and nothing is published.
            var responseSaved = await _db.AiSessionMessages
                .AsNoTracking()
                .AnyAsync(m => m.Id == responseId
                    && m.SessionId == sessionId
                    && m.Role == AuthorRole.Assistant
                    && m.DeletedOn == null, ct);

            if (!responseSaved)
                throw new InvalidOperationException("The assistant response must be saved before completion.");

            // Example: version 4 becomes 5 and unread becomes true; RequestId and GenerationId
            // stay, so a repeated completion still matches ids but fails the Processing check.
            var updated = state with
            {
                ResponseId = responseId,
                ActivityVersion = checked(state.ActivityVersion + 1),
                HasUnreadMessages = true
            };

            if (!await WriteAsync(sessionId, ownerId, expectedJson, AiCallbackStatus.Completed, updated, ct))
                throw new DbUpdateConcurrencyException("The AI activity changed during response persistence.");

            snapshot = ToSnapshot(sessionId, AiCallbackStatus.Completed, updated);

            await transaction.CommitAsync(ct);
        }

        // Publishing after commit means clients are only told about state that is persisted.
        await PublishAsync(ownerId, snapshot);

        return snapshot;
    }

    /// <summary>
    /// Accepted whatever the current status, overwriting both ids; generationId defaults to
    /// requestId, while ResponseId and the unread flag carry over.
    /// </summary>
    public Task<AiChatActivityDto> BeginAsync(
        Guid sessionId,
        Guid ownerId,
        Guid requestId,
        CancellationToken ct,
        Guid? generationId = null)
        => ChangeAsync(sessionId, ownerId, (_, state) => (AiCallbackStatus.Processing, state with
        {
            RequestId = requestId,
            GenerationId = generationId ?? requestId,
            ActivityVersion = checked(state.ActivityVersion + 1)
        }), ct);

    /// <summary>
    /// Only terminal statuses are accepted, checked before any database access.
    /// </summary>
    public async Task<AiChatActivityDto> FinishAsync(
        Guid sessionId,
        Guid ownerId,
        Guid requestId,
        AiCallbackStatus status,
        Guid? responseId,
        CancellationToken ct,
        Guid? generationId = null)
    {
        if (status is not (AiCallbackStatus.Completed or AiCallbackStatus.Failed or AiCallbackStatus.Cancelled))
            throw new ArgumentOutOfRangeException(nameof(status));

        return await ChangeAsync(sessionId, ownerId, async (currentStatus, state) =>
        {
            // The default generation equals requestId, mirroring BeginAsync, so callers that omit
            // it on both sides still match.
            if (currentStatus != AiCallbackStatus.Processing || state.RequestId != requestId
                || state.GenerationId != (generationId ?? requestId))
                return null;

            // This throw propagates out of ChangeAsync before any write.
            if (status == AiCallbackStatus.Completed
                && (responseId is null
                    || !await _db.AiSessionMessages.AsNoTracking()
                        .AnyAsync(message => message.Id == responseId
                            && message.SessionId == sessionId
                            && message.Role == AuthorRole.Assistant
                            && message.DeletedOn == null, ct)))
            {
                throw new InvalidOperationException("The assistant response must be saved before completion.");
            }

            // Failed or Cancelled keep the earlier ResponseId and unread flag, so a previously
            // unread answer stays unread.
            return (status, state with
            {
                ResponseId = status == AiCallbackStatus.Completed
                    ? responseId
                    : state.ResponseId,
                ActivityVersion = checked(state.ActivityVersion + 1),
                HasUnreadMessages = status == AiCallbackStatus.Completed || state.HasUnreadMessages
            });
        }, ct);
    }

    /// <summary>
    /// Clears unread only for the current response; a repeated or outdated call returns the
    /// snapshot without bumping the version or publishing.
    /// </summary>
    public Task<AiChatActivityDto> MarkReadAsync(
        Guid sessionId,
        Guid ownerId,
        Guid responseId,
        CancellationToken ct)
        => ChangeAsync(sessionId, ownerId, (status, state) =>
            state.ResponseId == responseId && state.HasUnreadMessages
                ? (status, state with { HasUnreadMessages = false, ActivityVersion = checked(state.ActivityVersion + 1) })
                : null,
            ct);

    /// <summary>
    /// Adapts a synchronous transition to the asynchronous loop via Task.FromResult.
    /// </summary>
    private Task<AiChatActivityDto> ChangeAsync(
        Guid sessionId,
        Guid ownerId,
        Func<AiCallbackStatus, ActivityState, (AiCallbackStatus Status, ActivityState State)?> change,
        CancellationToken ct)
        => ChangeAsync(sessionId, ownerId, (status, state) => Task.FromResult(change(status, state)), ct);

    private async Task<AiChatActivityDto> ChangeAsync(
        Guid sessionId,
        Guid ownerId,
        Func<AiCallbackStatus, ActivityState, Task<(AiCallbackStatus Status, ActivityState State)?>> change,
        CancellationToken ct)
    {
        // Each pass reloads the session so the transition sees fresh state; it exits on a stale
        // result, a successful write, or an exception such as the session becoming unavailable.
        while (true)
        {
            var session = await GetOwnedAsync(sessionId, ownerId, ct);
            var (state, expectedJson) = ReadState(session.StateJson);

            // The transition may run several times across retries, so it must only read.
            var updated = await change(session.Status, state);

            // The current lifecycle or read result made this event stale.
            if (updated is null)
                return ToSnapshot(sessionId, session.Status, state);

            if (await WriteAsync(sessionId, ownerId, expectedJson, updated.Value.Status, updated.Value.State, ct))
            {
                var snapshot = ToSnapshot(
                    sessionId,
                    updated.Value.Status,
                    updated.Value.State);
                await PublishAsync(ownerId, snapshot);

                return snapshot;
            }
        }
    }

    private async Task<bool> WriteAsync(
        Guid sessionId,
        Guid ownerId,
        string? expectedJson,
        AiCallbackStatus status,
        ActivityState state,
        CancellationToken ct)
    {
        // create_missing true in jsonb_set inserts the key when absent, and COALESCE handles a
        // null column.
        var stateJson = JsonSerializer.Serialize(state, JsonOptions);

        // An absent state matches a null expectation;
        // any other difference rejects the write as a version race.
        var updated = await _db.Database.ExecuteSqlInterpolatedAsync($$"""
            UPDATE "BusinessKit"."AiSessions"
            SET "StateJson" = jsonb_set(COALESCE("StateJson", '{}'::jsonb), ARRAY[{{StateKey}}], {{stateJson}}::jsonb, true),
                "Status" = {{(int)status}}
            WHERE "Id" = {{sessionId}} AND "CreatedBy" = {{ownerId}} AND "DeletedOn" IS NULL
              AND ("StateJson" -> {{StateKey}}) IS NOT DISTINCT FROM ({{expectedJson}}::jsonb)
            """, ct);

        // Zero rows means another writer changed the state, or the session was deleted or is not
        // owned.
        return updated == 1;
    }

    /// <summary>
    /// Sends to every connection of the user id; CancellationToken.None stops a cancelled request
    /// from skipping notice of an already saved change.
    /// </summary>
    private Task PublishAsync(Guid ownerId, AiChatActivityDto snapshot)
        => _hub.Clients.User(ownerId.ToString())
            .SendAsync("onAiChatActivityChanged", snapshot, CancellationToken.None);

    /// <summary>
    /// Missing, foreign and soft-deleted sessions all produce the same exception.
    /// </summary>
    private async Task<AiSession> GetOwnedAsync(Guid sessionId, Guid ownerId, CancellationToken ct)
    {
        var session = await _db.AiSessions.AsNoTracking()
            .FirstOrDefaultAsync(session => session.Id == sessionId && session.CreatedBy == ownerId
                && session.DeletedOn == null, ct);

        return session ?? throw new UnauthorizedAccessException("The AI session is unavailable.");
    }

    /// <summary>
    /// Returns the parsed state plus its raw text for the compare-and-swap; a blank column or
    /// absent key gives defaults with null raw, and malformed JSON makes Parse throw.
    /// </summary>
    private static (ActivityState State, string? Raw) ReadState(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return (new ActivityState(), null);

        using var document = JsonDocument.Parse(json);

        if (!document.RootElement.TryGetProperty(StateKey, out var node))
            return (new ActivityState(), null);

        return (node.Deserialize<ActivityState>(JsonOptions) ?? new ActivityState(), node.GetRawText());
    }

    /// <summary>
    /// GenerationId is not carried into the DTO.
    /// </summary>
    private static AiChatActivityDto ToSnapshot(Guid sessionId, AiCallbackStatus status, ActivityState state) =>
        new(sessionId, status, state.HasUnreadMessages, state.ActivityVersion,
            state.RequestId, state.ResponseId);
}
