using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Domain.ProcessModeling.Entities.Approval;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.ProcessMapDashboard;
using WelveLia.Services.Share;
using WelveLia.Shared.Enums;
using Xunit;

namespace WelveLia.Tests.Server;

public class ProcessMapDashboardServiceTests
{
    // Approval on, rules on; access rules give Read on every id except Hidden.
    public class Rules : DispatchProxy
    {
        public static string Hidden = "";
        protected override object? Invoke(MethodInfo? m, object?[]? a) =>
            m!.Name == nameof(IAccessEvaluationService.GetOperationsOnResources)
                ? Task.FromResult(((IEnumerable<string>)a![2]!).Distinct().Where(id => id != Hidden).ToDictionary(id => id, _ => AccessRole.Reader))
                : Task.FromResult(m.Name == nameof(ISettingsService.IsApprovalEnabled));
    }

    // A visible space lists its readable sub-maps; a map on review shows only to its current
    // approver, one needing revision to its author, under the name of its space.
    [Fact]
    public async Task Dashboards_CountSpaceMaps_AndSortApprovals()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "dash_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options);
            await db.Database.EnsureCreatedAsync();
            var (me, other) = (Guid.NewGuid(), Guid.NewGuid());
            Map M(string t, byte level, Guid by) => new() { Id = Guid.NewGuid(), Title = t, Level = level, CreatedBy = by, CreatedOn = DateTime.UtcNow };
            Map space = M("Space", 1, other), hidden = M("Hidden", 1, other), review = M("Review", 2, other), revise = M("Revise", 2, me), foreign = M("Foreign", 2, other);
            ApprovalProcess P(Map m, ApprovalState s, Guid approver) => new()
            {
                Id = Guid.NewGuid(), MapId = m.Id, CurrentState = s, CreatedBy = m.CreatedBy, CreatedOn = DateTime.UtcNow,
                StageRuns = [new() { Id = Guid.NewGuid(), StageName = "one", Order = 1, BanChangeApprovers = false, BanChangeApproverDeputies = false,
                    Approvers = [new() { Id = Guid.NewGuid(), ApproverId = approver, Order = 1 }] }]
            };
            db.AddRange(space, hidden, review, revise, foreign);
            var root = AnalyticHierarchy.CreateRoot(space.Id, "Space", 1);
            db.AddRange(root, AnalyticHierarchy.CreateRoot(hidden.Id, "Hidden", 1));
            foreach (var m in new[] { review, revise, foreign }) db.Add(AnalyticHierarchy.CreateWithParent(m.Id, root.Path, m.Title!, 2));
            db.AddRange(P(review, ApprovalState.Approval, me), P(revise, ApprovalState.NeedsRevision, other), P(foreign, ApprovalState.Approval, other));
            db.Add(new UserFavoriteMap { UserId = me.ToString(), MapId = space.Id });
            await db.SaveChangesAsync();
            Rules.Hidden = hidden.Id.ToString();
            var service = new ProcessMapDashboardService(db, DispatchProxy.Create<ISettingsService, Rules>(),
                DispatchProxy.Create<IAccessEvaluationService, Rules>(), new ShareAccessEvaluationService(db), NullLogger<ProcessMapDashboardService>.Instance);

            var dto = await service.GetAllDashboards(new UserDto(me, null, "user"));

            var s = Assert.Single(dto.Spaces);
            Assert.Equal((space.Id, 3, true, false, true, space.Id), (s.Id, s.Count, s.IsAllowToRead, s.IsAllowToEdit, s.IsFavorite, s.NavigateToMapId));
            Assert.Equal((review.Id, "Space"), (Assert.Single(dto.Approvals).Id, dto.Approvals.First().SpaceName));
            Assert.Equal(revise.Id, Assert.Single(dto.NeedsRevision).Id);
            Assert.Empty(dto.ReadyToPublish);
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }
}
