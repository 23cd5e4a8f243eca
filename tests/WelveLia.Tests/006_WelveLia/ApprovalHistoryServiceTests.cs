using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.DTOs.ProcessModeling.Approval.HistoryActionTypes;
using WelveLia.Application.DTOs.ProcessModeling.Approval.HistoryActionTypes.Enums;
using WelveLia.Domain.ProcessModeling.Entities.Approval;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Infrastructure.Utilities;
using WelveLia.Services.ProcessModeling.Approval;
using WelveLia.Shared.Enums;
using Xunit;

namespace WelveLia.Tests.Server;

public class ApprovalHistoryServiceTests
{
    // A run's entries come back split into comments (with the approver flag), stage entries and the rest; a comment can be edited.
    [Fact]
    public async Task History_SplitsCommentsAndStages_EditsComment()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "apv_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options);
            await db.Database.EnsureCreatedAsync();
            var approverId = Guid.NewGuid();
            var map = new Map { Id = Guid.NewGuid(), Title = "m" };
            var process = new ApprovalProcess
            {
                Id = Guid.NewGuid(), MapId = map.Id, Map = map, CurrentState = ApprovalState.Approval,
                StageRuns = [new ApprovalStageRun { StageName = "s1", Order = 1, BanChangeApprovers = false, BanChangeApproverDeputies = false,
                    Approvers = [new ApprovalApproverRun { ApproverId = approverId, Order = 1 }] }],
            };
            db.ApprovalProcesses.Add(process);
            await db.SaveChangesAsync();
            var localizer = new StringLocalizer<SharedResource>(new ResourceManagerStringLocalizerFactory(
                Microsoft.Extensions.Options.Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance));
            var service = new ApprovalHistoryService(db, null!, new DateTimeProvider(), NullLogger<ApprovalHistoryService>.Instance, localizer);
            var approver = new ShortUserDto { Id = approverId.ToString(), UserName = "a", DisplayName = "A" };

            await service.AddHistoryAsync(process, ApprovalHistoryActionType.StageStarted, new StageStartedPayload("s1", 1), approverId, null, default, approver);
            await service.AddHistoryAsync(process, ApprovalHistoryActionType.VoteReceived, new VoteReceivedPayload(HistoryDecisionType.Approved), approverId, "ok", default, approver);
            await db.SaveChangesAsync();

            var all = await service.GetApprovalComments(map.Id, default);
            var comment = Assert.Single(all.Comments);
            Assert.Equal("ok", comment.Text);
            Assert.True(comment.IsApproverComment);
            Assert.Equal(map.Id, comment.MapId);
            Assert.Equal(HistoryDecisionType.Approved, Assert.IsType<VoteReceivedPayload>(comment.ApprovalActionPayload).DecisionType);
            Assert.Equal("s1", Assert.IsType<StageStartedPayload>(Assert.Single(all.StagesHistory).ActionPayload).StageName);
            Assert.Equal(ApprovalHistoryActionType.VoteReceived, Assert.Single(all.ApprovalHistory).ActionType);
            Assert.Equal(2, Assert.Single(await service.GetProcessHistoryAsync(map.Id, default)).Value.Length);

            var edited = await service.UpdateApprovalComment(comment.HistoryId, "changed", default);
            Assert.Equal("changed", edited.Text);
            Assert.Equal("A", edited.User.DisplayName);
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }
}
