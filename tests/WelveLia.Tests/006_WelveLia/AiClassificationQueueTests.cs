using Hangfire;
using Hangfire.Common;
using Hangfire.States;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using WelveLia.AI.Analysis;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.TaskMining;
using Xunit;

namespace WelveLia.Tests.Server;

public class AiClassificationQueueTests
{
    class SupportedProvider : IAiDataModelProvider;

    class JobClient : IBackgroundJobClient
    {
        public List<Job> Jobs { get; } = [];
        public string Create(Job job, IState state) { Jobs.Add(job); return Jobs.Count.ToString(); }
        public bool ChangeState(string jobId, IState state, string expectedState) => true;
    }

    // A project's logs go to the classification queue when their recorders' data model provider
    // is supported; others are skipped, and the job ends Finished.
    [Fact]
    public async Task QueueMarkTasks_QueuesSupportedLog_JobFinished()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "aicls_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        var options = new DbContextOptionsBuilder<PSDatabaseContext>()
            .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options;
        try
        {
            await using var db = new PSDatabaseContext(options);
            await db.Database.EnsureCreatedAsync();
            var project = new TaskRecorderProject { Name = "p", SearchSettings = new ProcessSearchSettings { ProcessNames = [], EventMask = new() } };
            TaskRecorderProjectLog Log(string provider) => new()
            {
                Id = Guid.NewGuid(), CreatedAt = DateTime.UtcNow,
                Recorders = [new TaskRecorder { Name = provider, DataModel = new TaskRecorderDataModel { Provider = provider } }]
            };
            var supported = Log(nameof(SupportedProvider));
            project.Logs.Add(supported);
            project.Logs.Add(Log("Other"));
            db.TaskRecorderProjects.Add(project);
            await db.SaveChangesAsync();
            db.ChangeTracker.Clear();

            var client = new JobClient();
            var service = new TaskRecorderProjectLogService(db, NullLogger<TaskRecorderProjectLogService>.Instance, null!, null!, null!, null!,
                new AiClassificationService(null!, null!, client, db), null!, null!, null!, null!, null!);
            await service.QueueMarkTasks(project.Id);

            await using var check = new PSDatabaseContext(options);
            for (var i = 0; i < 100 && (await check.BackgroundJobs.SingleAsync()).Status != BackgroundJobStatus.Finished; i++)
            {
                await Task.Delay(100);
                check.ChangeTracker.Clear();
            }
            Assert.Equal(BackgroundJobStatus.Finished, (await check.BackgroundJobs.SingleAsync()).Status);
            var job = Assert.Single(client.Jobs);
            Assert.Equal(nameof(AiClassificationService.ClassifyLog), job.Method.Name);
            Assert.Equal(supported.Id, job.Args[0]);
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }
}
