using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.Intelligence.Maf;

/// <summary>
/// Реализация <see cref="IAgentAuditWriter"/> поверх <see cref="AiDbContext"/>
/// Per-call <c>IServiceScope</c> через
/// <see cref="IServiceScopeFactory"/> — singleton-точка не пинит короткоживущий
/// scoped DbContext.
/// </summary>
/// <remarks>
/// Каждый write открывает свой own DbContextScope, ловит любую ошибку и логирует
/// error — persistence НИКОГДА не валит основной flow
/// («Write-Behind, не блокирует»).
/// </remarks>
public sealed class AgentAuditWriter(
    IServiceScopeFactory scopeFactory,
    ILogger<AgentAuditWriter> logger) : IAgentAuditWriter
{
    // null-поля опущены: compact JSON в PayloadJson столбце.
    private static readonly JsonSerializerOptions PayloadJsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Appends one entry as the next Sequence of the session. A null payload leaves PayloadJson
    /// null. Otherwise the payload is serialized with null members omitted.
    /// </summary>
    public async Task AppendAsync(
        Guid agentSessionId,
        string entryType,
        object? payload = null,
        string? toolName = null,
        string? modelId = null,
        string? provider = null,
        CancellationToken cancellationToken = default)
    {
        // Every exception is logged and swallowed here, including cancellation, serialization and
        // database failures, so a caller awaiting this never sees an exception.
        try
        {
            // Short-lived scope per call.
            await using var scope = scopeFactory.CreateAsyncScope();
            // A fresh DbContext per entry means tracked entities never pile up across a run, and
            // one failed save does not poison later ones.
            var dbContext = scope.ServiceProvider.GetRequiredService<AiDbContext>();

            // Sequence каждого вызова append'а = NextSeq(session). Запрос в
            // таблицу на каждый entry — это OK для аудита (десятки/сотни
            // записей за прогон, а не десятки тысяч).
            var lastSeq = await dbContext.AgentRunAuditEntries
                .Where(entry => entry.AgentSessionId == agentSessionId)
                .MaxAsync(entry => (int?)entry.Sequence, cancellationToken) ?? 0;

            // Sequence is max + 1 within the session. With entries 1..3 stored, the next is 4. An
            // empty session yields 0 + 1 = 1.
            dbContext.AgentRunAuditEntries.Add(new AgentRunAuditEntry
            {
                Id = Guid.NewGuid(),
                AgentSessionId = agentSessionId,
                Sequence = lastSeq + 1,
                Timestamp = DateTime.UtcNow,
                EntryType = entryType,
                ToolName = toolName,
                ModelId = modelId,
                Provider = provider,
                PayloadJson = payload is null ? null : JsonSerializer.Serialize(payload, PayloadJsonOptions)
            });

            // One SaveChanges per entry, so each entry is persisted or lost on its own.
            await dbContext.SaveChangesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // Best-effort: шум в логе, основной flow идёт дальше.
            logger.LogError(ex, "AgentAuditWriter: не удалось записать провенанс {EntryType} для прогона {SessionId}",
                entryType, agentSessionId);
        }
    }
}
