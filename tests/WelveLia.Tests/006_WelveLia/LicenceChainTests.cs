using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using QLicenseCore;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Infrastructure.Notification;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Core.License.PM;
using WelveLia.Services.Interfaces.Core.Notification;
using Xunit;

namespace WelveLia.Tests.Server;

public class LicenceChainTests
{
    sealed class Clock(DateTime now) : IDateTimeProvider
    {
        public DateTime UtcNow => now;
        public DateTimeOffset UtcNowOffset => now;
        public DateTime Now => now;
    }

    // Only licences in force count: active status and the moment inside their dates.
    [Fact]
    public async Task ProcessMiningLicences_OnlyThoseInForceCount()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "lic_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options);
            await db.Database.EnsureCreatedAsync();
            var now = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);
            ProcessMiningLicense L(LicenseStatus s, int fromDays, int toDays) => new()
                { LicenseUID = Guid.NewGuid().ToString(), LicenseStatus = s, StartDate = now.AddDays(fromDays), EndDate = now.AddDays(toDays) };
            db.ProcessMiningLicenses.AddRange(L(LicenseStatus.Active, -1, 1), L(LicenseStatus.Active, -9, -1),
                L(LicenseStatus.Active, 1, 9), L(LicenseStatus.Terminated, -1, 1));
            await db.SaveChangesAsync();
            var service = new PMLicensesService(db, new Clock(now), null!, null!, null!, null!, NullLogger<PMLicensesService>.Instance);
            Assert.Equal(1, await service.CountActiveAsync(CancellationToken.None));
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }

    // The mail goes to the notified user alone; its body carries the callers' data HTML-encoded.
    [Fact]
    public async Task NotificationMail_OneRecipient_EncodedCallerData()
    {
        var localizer = new StringLocalizer<SharedResource>(new ResourceManagerStringLocalizerFactory(
            Microsoft.Extensions.Options.Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance));
        var mail = await new NotificationMessageBuilder().BuildMailMessageAsync(new NotificationContext
        {
            Description = "ADDED_APPROVER", ProcessName = "Order <intake>", HostName = "http://h",
            NotifyUser = new UserLiteDto { DisplayName = "Ann", Email = "ann@x" },
            InitiatorUser = new UserLiteDto { DisplayName = "Bob & Co" }
        }, localizer, CancellationToken.None);
        Assert.Single(mail.Recipients);
        Assert.Contains("Order &lt;intake&gt;", mail.HtmlBody);
        Assert.Contains("Bob &amp; Co", mail.HtmlBody);
        Assert.DoesNotContain("<intake>", mail.HtmlBody);
    }
}
