using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Models.Intelligence;

namespace WelveLia.AI.Services.Intelligence.Maf;

/// <summary>
/// Runs a registered MAF agent as a recorded session: the session row is written as running,
/// the agent runs on the trigger payload in the background, and the row ends completed (with the final text),
/// error or cancelled.
/// </summary>
public sealed class MafAgentService(
    AiDbContext dbContext,
    IMafAgentRegistry registry,
    IServiceScopeFactory scopeFactory,
    IIntelligenceHubBroadcaster broadcaster,
    ILogger<MafAgentService> logger) : IMafAgentService
{
    /// <summary>Runs in progress by session id: cancelling a session stops its run.</summary>
    private static readonly ConcurrentDictionary<Guid, CancellationTokenSource> Running = new();

    /// <summary>Records the session as running and runs the agent in the background (in its own scope), so that a client can
    /// subscribe to the run's events (IntelligenceHub.SubscribeAgentRun) and cancel it while it runs.</summary>
    public async Task<AgentSessionRecord> StartAsync(MafAgentStartInput input, CancellationToken cancellationToken)
    {
        if (input.IdempotencyToken is { } token
            && await dbContext.AgentSessions.FirstOrDefaultAsync(session => session.AgentId == input.AgentId && session.IdempotencyToken == token, cancellationToken) is { } existing)
            return existing;

        if (registry.GetById(input.AgentId) is null)
            throw new InvalidOperationException($"Агент '{input.AgentId}' не зарегистрирован");
        var now = DateTime.UtcNow;
        var record = new AgentSessionRecord
        {
            Id = Guid.NewGuid(), AgentId = input.AgentId, BusinessProcessId = input.BusinessProcessId,
            ActorUserId = input.ActorUserId, EntryPoint = input.EntryPoint, IdempotencyToken = input.IdempotencyToken,
            Status = "running", StartedAt = now, UpdatedAt = now,
        };
        dbContext.AgentSessions.Add(record);
        await dbContext.SaveChangesAsync(cancellationToken);

        var cancellation = Running[record.Id] = new CancellationTokenSource();
        _ = Task.Run(() => RunAsync(record.Id, input, cancellation.Token), CancellationToken.None);
        return record;
    }

    private async Task RunAsync(Guid sessionId, MafAgentStartInput input, CancellationToken cancellationToken)
    {
        await using var scope = scopeFactory.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<AiDbContext>();
        var record = await db.AgentSessions.FirstAsync(session => session.Id == sessionId, CancellationToken.None);
        try
        {
            scope.ServiceProvider.GetRequiredService<AgentRunContext>().BeginRun(record.Id);
            var agent = scope.ServiceProvider.GetRequiredService<IMafAgentRegistry>().GetById(input.AgentId)!
                .Build(input.BusinessProcessId, input.ActorUserId, record.Id);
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
        finally
        {
            Running.TryRemove(sessionId, out _);
        }
        if (record.Status == "cancelled" || cancellationToken.IsCancellationRequested) return; // CancelAsync has written and announced it
        record.CompletedAt = record.UpdatedAt = DateTime.UtcNow;
        record.DurationMs = (long)(record.CompletedAt.Value - record.StartedAt).TotalMilliseconds;
        await db.SaveChangesAsync(CancellationToken.None);
        if (record.Status == "completed")
            await broadcaster.SendAgentRunCompletedAsync(record.Id, new AgentRunCompletedPayload(record.Id, null, record.Status, record.FinalText, null, 0, 0, record.DurationMs ?? 0, record.CompletedAt.Value), CancellationToken.None);
        else
            await broadcaster.SendAgentRunFailedAsync(record.Id, new AgentRunFailedPayload(record.Id, null, record.Error ?? string.Empty, record.CompletedAt.Value), CancellationToken.None);
    }

    public Task<AgentSessionRecord?> GetAsync(Guid sessionId, CancellationToken cancellationToken) =>
        dbContext.AgentSessions.FirstOrDefaultAsync(session => session.Id == sessionId, cancellationToken);

    /// <summary>Only a running session can be cancelled; a finished one is returned as it is.</summary>
    public async Task<AgentSessionRecord?> CancelAsync(Guid sessionId, string reason, CancellationToken cancellationToken)
    {
        var record = await dbContext.AgentSessions.FirstOrDefaultAsync(session => session.Id == sessionId, cancellationToken);
        if (record is not { Status: "running" }) return record;
        if (Running.TryRemove(sessionId, out var run)) run.Cancel();
        record.Status = "cancelled";
        record.Error = reason;
        record.CompletedAt = record.UpdatedAt = DateTime.UtcNow;
        await dbContext.SaveChangesAsync(cancellationToken);
        await broadcaster.SendAgentRunCancelledAsync(record.Id, new AgentRunCancelledPayload(record.Id, null, reason, record.CompletedAt.Value), cancellationToken);
        return record;
    }
}
