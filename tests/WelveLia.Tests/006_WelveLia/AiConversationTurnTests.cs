using Microsoft.EntityFrameworkCore;
using Npgsql;
using WelveLia.AI.Models.Interaction;
using WelveLia.Domain.Gpt.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.AiAssistant.Conversations;
using Xunit;

namespace WelveLia.Tests.Server;

public class AiConversationTurnTests
{
    // A turn records the question under the active leaf; a leaf from outside the session is a conflict;
    // cancel drops the pending turn only once cancellation is enabled for that answer.
    [Fact]
    public async Task Turn_PrepareConflictAndCancel()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "aiturn_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options);
            await db.Database.EnsureCreatedAsync();
            var (session, owner, answer) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
            db.AiSessions.Add(new AiSession { Id = session, CreatedBy = owner });
            await db.SaveChangesAsync();
            var service = new AiConversationService(db);

            await Assert.ThrowsAsync<AiConversationTurnConflictException>(() => service.PrepareTurnAsync(
                new(session, owner, answer, Guid.NewGuid(), "Hi", AiInteractionAction.Message, Guid.NewGuid()), default));
            var turn = await service.PrepareTurnAsync(new(session, owner, answer, Guid.NewGuid(), "Hi", AiInteractionAction.Message, null), default);
            Assert.NotNull(turn.BranchLeafId);
            Assert.Equal(turn.BranchLeafId, (await db.AiSessions.AsNoTracking().SingleAsync(s => s.Id == session)).ActiveLeafMessageId);

            await service.CancelAsync(session, answer, 1, default);
            Assert.Same(turn, await service.EnableSynchronousCancellationAsync(session, answer, default));
            await service.CancelAsync(session, answer, 1, default);
            await Assert.ThrowsAsync<InvalidOperationException>(() => service.EnableSynchronousCancellationAsync(session, answer, default));
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }
}
