using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Entities.Share;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.InputModels;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.Interfaces.Core.Notification;
using WelveLia.Services.Share;
using WelveLia.Shared.Enums;
using WelveLia.ViewModels.Share;
using Xunit;

namespace WelveLia.Tests.Server;

public class AccessRequestServiceTests
{
    // Answers GetAccessibleUsersIds with the owner, and keeps the notifications sent.
    public class Owner : DispatchProxy
    {
        public string Id = "";
        public List<NotificationCreateRequest> Sent { get; } = [];
        protected override object? Invoke(MethodInfo? m, object?[]? a)
        {
            if (m!.Name == nameof(IMasterNotificationService.SendNotificationAsync)) { Sent.Add((NotificationCreateRequest)a![1]!); return Task.CompletedTask; }
            return Task.FromResult(new HashSet<string> { Id });
        }
    }

    // A reader asks for access to a map: the request is stored once (asking again gives the same
    // id), listed with its comment, the owner is notified and the request is audited; approving it
    // shares the map to the reader and removes the request.
    [Fact]
    public async Task Request_NotifiesOwner_IsListed_ApprovalShares()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "areq_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options);
            await db.Database.EnsureCreatedAsync();
            ApplicationUser User(string n) => new() { Id = Guid.NewGuid().ToString(), UserName = n, Email = n + "@example.org", DisplayName = n, RefreshToken = "", ObjectId = "", AvatarUrl = "", PreferredLanguage = "en" };
            var (owner, reader) = (User("owner"), User("reader"));
            var map = new Map { Id = Guid.NewGuid(), Title = "m" };
            db.AddRange(owner, reader, map);
            await db.SaveChangesAsync();
            var notices = DispatchProxy.Create<IMasterNotificationService, Owner>();
            var access = DispatchProxy.Create<IAccessEvaluationService, Owner>();
            ((Owner)(object)access).Id = owner.Id;
            var log = new AuthServiceTests.SecurityLog();
            IAccessRequestService service = new AccessRequestService(db, null!, log, access, notices, new ShareAccessEvaluationService(db));
            var readerDto = new UserDto(Guid.Parse(reader.Id), null, "");

            var id = await service.CreateRequest<Guid, MapAccessRequest, Map, MapShare>(map.Id, readerDto, new AccessRequestCreateDto("please"), p => p.Id);
            Assert.Equal(id, await service.CreateRequest<Guid, MapAccessRequest, Map, MapShare>(map.Id, readerDto, new AccessRequestCreateDto("again"), p => p.Id));

            Assert.Equal(new AccessRequestGetDto(id, reader.Id, "please"), Assert.Single(await service.GetRequestsByEntityKey<Guid, MapAccessRequest, Map, MapShare>(map.Id, p => p.Id)));
            Assert.True((await service.CheckAccessRequest<Guid, MapAccessRequest, Map, MapShare>(reader.Id, map.Id, p => p.Id)).IsRequestCreated);
            var sent = Assert.Single(((Owner)(object)notices).Sent);
            Assert.Equal([Guid.Parse(owner.Id)], sent.ToUsers);
            Assert.Equal(("AccessRequestCreate", "m", "please"), (sent.Description, sent.ProcessName, sent.Comment));
            Assert.Single(log.Entries);

            await service.AnswerAccessRequest<Guid, MapAccessRequest, Map, MapShare>(map.Id, id, new UserDto(Guid.Parse(owner.Id), null, ""), true, p => p.Id);
            db.ChangeTracker.Clear();
            Assert.Empty(await service.GetRequestsByEntityKey<Guid, MapAccessRequest, Map, MapShare>(map.Id, p => p.Id));
            var share = await db.Set<MapShare>().SingleAsync();
            Assert.Equal((reader.Id, owner.Id, AccessRole.Editor), (share.SharedTo, share.SharedBy, share.Role));
            Assert.Equal(Guid.Parse(reader.Id), ((Owner)(object)notices).Sent[1].ToUsers.Single());
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }
}
