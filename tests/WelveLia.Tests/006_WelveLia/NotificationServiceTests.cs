using System.Reflection;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using WelveLia.Application.Common.Interfaces;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Domain.Common.Enums;
using WelveLia.Hubs;
using WelveLia.Infrastructure.Notification;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.InputModels;
using WelveLia.Services;
using Xunit;

namespace WelveLia.Tests.Server;

public class NotificationServiceTests
{
    // Hub side: every interface call yields another such proxy, every send completes.
    public class Hub : DispatchProxy
    {
        public static int Sent;
        protected override object? Invoke(MethodInfo? m, object?[]? a)
        {
            if (m!.ReturnType == typeof(Task)) { Sent++; return Task.CompletedTask; }
            return typeof(DispatchProxy).GetMethod(nameof(Create), 2, [])!.MakeGenericMethod(m.ReturnType, typeof(Hub)).Invoke(null, null);
        }
    }

    sealed class User(Guid id) : ICurrentUser
    {
        public Guid GetUserId() => id;
        public bool IsInRole(string role) => false;
    }

    sealed class Clock : IDateTimeProvider
    {
        public DateTime UtcNow => DateTime.UtcNow;
        public DateTimeOffset UtcNowOffset => DateTimeOffset.UtcNow;
        public DateTime Now => DateTime.Now;
    }

    // A stored notification reaches only its recipient, unread until that recipient reads it; an alert keeps its own
    // title, any other type takes the (missing, so empty) map title.
    [Fact]
    public async Task Notification_CreatedAndReadBackForUser()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "ntf_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options);
            await db.Database.EnsureCreatedAsync();
            Guid sender = Guid.NewGuid(), reader = Guid.NewGuid();
            var hub = new SignalRService(DispatchProxy.Create<IHubContext<ActionHub>, Hub>(), null!);
            var sent = Hub.Sent;
            await new NotificationService(db, new User(sender), hub, new Clock()).AddNotification(new NotificationCreateRequest
                { Type = NotificationType.TaskMiningMonitoringAlert, Title = "Alert", ToUsers = [reader] });
            await new NotificationService(db, new User(sender), hub, new Clock()).AddNotification(new NotificationCreateRequest
                { Type = NotificationType.Comment, Title = "Comment", Identificator = Guid.NewGuid(), ToUsers = [reader] });
            Assert.Equal(sent + 2, Hub.Sent);

            Assert.Empty(await new NotificationService(db, new User(sender), hub, new Clock()).GetNotifications());
            var mine = new NotificationService(db, new User(reader), hub, new Clock());
            var list = await mine.GetNotifications();
            Assert.Equal(["", "Alert"], list.Select(n => n.Title).Order());
            Assert.All(list, n => Assert.False(n.IsRead));
            await mine.ReadNotifications(list.Select(n => n.Id).ToList());
            Assert.All(await mine.GetNotifications(), n => Assert.True(n.IsRead));
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }
}
