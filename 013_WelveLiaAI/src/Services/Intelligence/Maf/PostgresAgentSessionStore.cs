using System.Text.Json;
using Microsoft.Agents.AI;
using Microsoft.Agents.AI.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Persistence;

namespace WelveLia.AI.Services.Intelligence.Maf;

/// <summary>
/// Postgres-backed `AgentSessionStore` для MAF. Сохраняет JSON-сериализованный
/// state сессии в записи `AgentSessions` контекста `AiDbContext`.
///
/// <para><b>Когда используется:</b> явно при resume paused-агента. Для resume
/// после паузы (HITL ожидание директивы) controller должен вызвать
/// <c>store.SaveSessionAsync()</c> до pause и <c>store.GetSessionAsync()</c>
/// после resume.</para>
///
/// <para><b>Off-by-default по умолчанию:</b> registration в DI делается отдельно
/// (не все агенты требуют persistent session). Для agents single-turn —
/// хватит InMemoryAgentSessionStore. Этот store нужен только для долгоживущих
/// процессов.</para>
/// </summary>
public sealed class PostgresAgentSessionStore : AgentSessionStore
{
    /// <summary>
    /// Save and Get both use these options, so session JSON is written and read back with the same
    /// settings. Null members are left out of the stored text.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    private readonly AiDbContext _dbContext;
    private readonly ILogger<PostgresAgentSessionStore> _logger;

    public PostgresAgentSessionStore(AiDbContext dbContext, ILogger<PostgresAgentSessionStore> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    /// <summary>
    /// Сохраняет состояние сессии. Связь с записью сессии делается через
    /// `conversationId`, который должен быть Guid записи.
    /// </summary>
    public override async ValueTask SaveSessionAsync(
        AIAgent agent, AgentSessionStoreKey key, AgentSession session,
        CancellationToken cancellationToken = default)
    {
        var conversationId = key.SessionId;
        // The conversation id is the primary key of the AgentSessions row. On save, a non-Guid id
        // is rejected with an exception rather than stored under some other key.
        if (!Guid.TryParse(conversationId, out var sessionId))
        {
            throw new ArgumentException(
                $"PostgresAgentSessionStore ожидает conversationId как Guid, получено '{conversationId}'",
                nameof(conversationId));
        }

        var serialized = await agent.SerializeSessionAsync(session, SerializerOptions, cancellationToken);
        var sessionJson = serialized.GetRawText();

        var record = await _dbContext.AgentSessions.FirstOrDefaultAsync(
            r => r.Id == sessionId, cancellationToken);

        // The store only updates existing rows and never inserts them. If the row is missing, the
        // state is dropped and a warning is logged, and the caller gets no exception.
        if (record is null)
        {
            // Защита: запись должен создать controller перед Run, чтобы был
            // знать businessProcessId, agentId, actorUserId. Store не догадается.
            _logger.LogWarning(
                "PostgresAgentSessionStore.Save: AgentSessionRecord {SessionId} не найден — " +
                "сначала controller должен создать запись, потом store сохранит state",
                sessionId);
            return;
        }

        record.SessionJson = sessionJson;
        // UtcNow keeps the timestamp independent of the server time zone.
        record.UpdatedAt = DateTime.UtcNow;
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    public override async ValueTask<AgentSession?> GetSessionAsync(
        AIAgent agent, AgentSessionStoreKey key, CancellationToken cancellationToken = default)
    {
        // Unlike Save, Get treats a non-Guid id as "no saved session" instead of throwing.
        if (!Guid.TryParse(key.SessionId, out var sessionId))
        {
            return null;
        }

        // The row is only read here, so it is not attached to the context.
        var record = await _dbContext.AgentSessions
            .AsNoTracking()
            .FirstOrDefaultAsync(rec => rec.Id == sessionId, cancellationToken);

        // A null or empty SessionJson means the row exists but no state has been saved yet, so the
        // caller starts a new session.
        if (record is null || string.IsNullOrEmpty(record.SessionJson))
        {
            return null;
        }

        try
        {
            // The using scope covers the awaited deserialize call, so RootElement stays valid
            // until DeserializeSessionAsync returns.
            using var doc = JsonDocument.Parse(record.SessionJson);
            return await agent.DeserializeSessionAsync(doc.RootElement, SerializerOptions, cancellationToken);
        }
        catch (Exception ex)
        {
            // Поломанный JSON — возможно формат изменился между релизами. Возвращаем null
            // (start new session), но сохраняем факт в логах для диагностики.
            _logger.LogError(ex,
                "PostgresAgentSessionStore.Get: не удалось десериализовать сессию {SessionId} (agent={AgentId}) — " +
                "возможно, формат изменился между релизами",
                sessionId, agent.Id);
            return null;
        }
    }

    // Drops the saved state; the row itself belongs to the controller that created it.
    public override async ValueTask DeleteSessionAsync(
        AIAgent agent, AgentSessionStoreKey key, CancellationToken cancellationToken = default)
    {
        if (!Guid.TryParse(key.SessionId, out var sessionId)) return;
        var record = await _dbContext.AgentSessions.FirstOrDefaultAsync(r => r.Id == sessionId, cancellationToken);
        if (record is null) return;
        record.SessionJson = null;
        record.UpdatedAt = DateTime.UtcNow;
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
