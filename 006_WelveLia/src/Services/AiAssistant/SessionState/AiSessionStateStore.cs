/*
 * Each method issues a single UPDATE on the session row that edits one top-level key of its
 * StateJson column, without reading the container first. Concurrent writers of other keys
 * therefore do not overwrite each other. Every update matches only a live session owned by ownerId
 * and reports success only when exactly one row changed.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Services.AiAssistant.SessionState;

public sealed class AiSessionStateStore
{
    /// <summary>
    /// Web defaults serialize property names in camel case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly PSDatabaseContext _db;

    public AiSessionStateStore(PSDatabaseContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Атомарно записывает значение по ключу без чтения-перезаписи контейнера:
    /// параллельные исполнения и задачи не теряют правки чужих ключей.
    /// </summary>
    public async Task<bool> PutAsync<T>(Guid sessionId, Guid ownerId, string key, T value, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.Serialize(value, JsonOptions);
        // Interpolated values are sent as parameters. jsonb_set with true adds the key when it is
        // absent, and COALESCE lets it start from an empty object when the column is NULL.
        var affected = await _db.Database.ExecuteSqlInterpolatedAsync($$"""
            UPDATE "BusinessKit"."AiSessions"
            SET "StateJson" = jsonb_set(COALESCE("StateJson", '{}'::jsonb), ARRAY[{{key}}], {{json}}::jsonb, true)
            WHERE "Id" = {{sessionId}} AND "CreatedBy" = {{ownerId}} AND "DeletedOn" IS NULL
            """, cancellationToken);
        return affected == 1;
    }

    /// <summary>
    /// Compare-and-swap по ключу: записывает только если текущее значение равно expectedJson.
    /// </summary>
    public async Task<bool> TryReplaceAsync<T>(Guid sessionId, Guid ownerId, string key,
        string? expectedJson, T value, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.Serialize(value, JsonOptions);
        var affected = await _db.Database.ExecuteSqlInterpolatedAsync($$"""
            UPDATE "BusinessKit"."AiSessions"
            SET "StateJson" = jsonb_set(COALESCE("StateJson", '{}'::jsonb), ARRAY[{{key}}], {{json}}::jsonb, true)
            WHERE "Id" = {{sessionId}} AND "CreatedBy" = {{ownerId}} AND "DeletedOn" IS NULL
              AND ("StateJson" -> {{key}}) IS NOT DISTINCT FROM ({{expectedJson}}::jsonb)
            """, cancellationToken);
        return affected == 1;
    }

    /// <summary>
    /// Compare-and-swap remove по ключу: удаляет только если текущее значение не изменилось.
    /// </summary>
    public async Task<bool> TryRemoveAsync(Guid sessionId, Guid ownerId, string key,
        string? expectedJson, CancellationToken cancellationToken)
    {
        var affected = await _db.Database.ExecuteSqlInterpolatedAsync($$"""
            UPDATE "BusinessKit"."AiSessions"
            SET "StateJson" = NULLIF(COALESCE("StateJson", '{}'::jsonb) - {{key}}, '{}'::jsonb)
            WHERE "Id" = {{sessionId}} AND "CreatedBy" = {{ownerId}} AND "DeletedOn" IS NULL
              AND ("StateJson" -> {{key}}) IS NOT DISTINCT FROM ({{expectedJson}}::jsonb)
            """, cancellationToken);
        return affected == 1;
    }
}
