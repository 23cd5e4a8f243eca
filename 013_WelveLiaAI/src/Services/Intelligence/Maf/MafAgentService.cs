using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.Intelligence.Maf;

/// <summary>
/// Runs a registered MAF agent as a recorded session: the session row is written as running,
/// the agent runs on the trigger payload, and the row ends completed (with the final text),
/// error or cancelled.
/// </summary>
public sealed class MafAgentService(
    AiDbContext dbContext,
    IMafAgentRegistry registry,
    AgentRunContext runContext,
    ILogger<MafAgentService> logger) : IMafAgentService
{
    public async Task<AgentSessionRecord> StartAsync(MafAgentStartInput input, CancellationToken cancellationToken)
    {
        if (input.IdempotencyToken is { } token
            && await dbContext.AgentSessions.FirstOrDefaultAsync(session => session.AgentId == input.AgentId && session.IdempotencyToken == token, cancellationToken) is { } existing)
            return existing;

        var factory = registry.GetById(input.AgentId)
                      ?? throw new InvalidOperationException($"Агент '{input.AgentId}' не зарегистрирован");
        var now = DateTime.UtcNow;
        var record = new AgentSessionRecord
        {
            Id = Guid.NewGuid(), AgentId = input.AgentId, BusinessProcessId = input.BusinessProcessId,
            ActorUserId = input.ActorUserId, EntryPoint = input.EntryPoint, IdempotencyToken = input.IdempotencyToken,
            Status = "running", StartedAt = now, UpdatedAt = now,
        };
        dbContext.AgentSessions.Add(record);
        await dbContext.SaveChangesAsync(cancellationToken);

        try
        {
            runContext.BeginRun(record.Id);
            var agent = factory.Build(input.BusinessProcessId, input.ActorUserId, record.Id);
            var response = await agent.RunAsync(input.TriggerPayload ?? string.Empty, cancellationToken: cancellationToken);
            record.FinalText = response.Text;
            record.Status = "completed";
        }
        catch (OperationCanceledException)
        {
            record.Status = "cancelled";
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Агент {AgentId}: сессия {SessionId} завершилась ошибкой", input.AgentId, record.Id);
            record.Status = "error";
            record.Error = ex.Message;
        }
        record.CompletedAt = record.UpdatedAt = DateTime.UtcNow;
        record.DurationMs = (long)(record.CompletedAt.Value - record.StartedAt).TotalMilliseconds;
        await dbContext.SaveChangesAsync(CancellationToken.None);
        return record;
    }

    public Task<AgentSessionRecord?> GetAsync(Guid sessionId, CancellationToken cancellationToken) =>
        dbContext.AgentSessions.FirstOrDefaultAsync(session => session.Id == sessionId, cancellationToken);

    /// <summary>Only a running session can be cancelled; a finished one is returned as it is.</summary>
    public async Task<AgentSessionRecord?> CancelAsync(Guid sessionId, string reason, CancellationToken cancellationToken)
    {
        var record = await dbContext.AgentSessions.FirstOrDefaultAsync(session => session.Id == sessionId, cancellationToken);
        if (record is not { Status: "running" }) return record;
        record.Status = "cancelled";
        record.Error = reason;
        record.CompletedAt = record.UpdatedAt = DateTime.UtcNow;
        await dbContext.SaveChangesAsync(cancellationToken);
        return record;
    }
}
