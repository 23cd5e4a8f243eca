using Mapster;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Services.TaskMining;
using Xunit;

namespace WelveLia.Tests.Server;

public class TaskRecorderProjectServiceTests
{
    // A project is created with default search settings, a series with its recorder joins it once,
    // and a second project of the same name is refused.
    [Fact]
    public async Task Project_CreatedAndSeriesWithRecorderAssigned()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "trp_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options);
            await db.Database.EnsureCreatedAsync();
            var localizer = new StringLocalizer<SharedResource>(new ResourceManagerStringLocalizerFactory(
                Microsoft.Extensions.Options.Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance));
            var log = new AuthServiceTests.SecurityLog();
            var service = new TaskRecorderProjectService(new Mapper(new TypeAdapterConfig()), log, db, null!, localizer,
                null!, null!, null!, null!, null!);
            var recorder = new TaskRecorder
            {
                Name = "r", Description = "", Department = "", Position = "", Employee = "", DepartmentId = "", PositionId = "",
                EmployeeId = "", Version = "1", RecorderTimeZone = "UTC", SecretCode = "", MachineName = "m", DeviceId = "d",
                UserIdentifier = "u", UserSid = "", ExternalCalendarUrl = ""
            };
            var series = new TaskRecordSeries { Title = "s", Recorders = [recorder] };
            db.TaskRecordSeriesList.Add(series);
            await db.SaveChangesAsync();

            var id = await service.CreateProject(new CreateTaskRecorderProjectRequest { Name = " p " }, default);
            await service.ImportTaskRecordSeriesToProject(id, series.Id);
            await service.ImportTaskRecordSeriesToProject(id, series.Id);

            db.ChangeTracker.Clear();
            var project = await db.TaskRecorderProjects.Include(p => p.SearchSettings)
                .Include(p => p.TaskRecordSeriesList).ThenInclude(s => s.Recorders).SingleAsync(p => p.Id == id);
            Assert.Equal("p", project.Name);
            Assert.Equal(5, project.SearchSettings!.MaxGapEventsLength);
            Assert.Equal("r", Assert.Single(Assert.Single(project.TaskRecordSeriesList).Recorders!).Name);
            Assert.Single(log.Entries);
            await Assert.ThrowsAsync<ConflictException>(() => service.CreateProject(new CreateTaskRecorderProjectRequest { Name = "p" }, default));
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }
}
