using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Npgsql;
using WelveLia.TaskMining.Engine.Events;
using WelveLia.TaskMining.Engine.Vectors;
using WelveLia.TaskMining.Extensions;
using WelveLia.TaskMining.Ingest;
using WelveLia.TaskMining.Matching;
using WelveLia.TaskMining.Models;
using WelveLia.TaskMining.Orchestration;
using WelveLia.TaskMining.Persistence;
using WelveLia.TaskMining.Read;
using WelveLia.TaskMining.Read.Prompts;
using WelveLia.Tests.TaskMiningEngine;
using Xunit;

namespace WelveLia.Tests.TaskMining;

/// <summary>Runs only when WELVELIA_TEST_PG names a PostgreSQL server (e.g. Host=127.0.0.1;Username=postgres;Password=postgres).</summary>
public sealed class PostgresFactAttribute : FactAttribute
{
    public PostgresFactAttribute()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WELVELIA_TEST_PG")))
            Skip = "WELVELIA_TEST_PG is not set: these tests migrate a new database on that PostgreSQL server.";
    }
}

// Each test gets its own database, migrated by the part's migration, with the recorder tables the
// context only reads created beside it. Events and vectors come from the engine tests' in-memory sources.
public sealed class TaskMiningTests : IAsyncLifetime
{
    private static readonly CancellationToken None = CancellationToken.None;
    private readonly string _connection = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG") is { Length: > 0 } server
        ? new NpgsqlConnectionStringBuilder(server) { Database = "welvelia_tm_" + Guid.NewGuid().ToString("N") }.ConnectionString : "";
    private ServiceProvider _provider = null!;
    private IServiceScope _scope = null!;

    private T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        if (_connection == "")
            return;
        _provider = new ServiceCollection()
            .AddLogging()
            .AddTaskMining(new ConfigurationBuilder().Build())
            .AddDbContext<TaskMiningDbContext>(options => options.UseNpgsql(_connection))
            .AddScoped<ITaskMiningAiClients, TestAiClients>()
            .AddScoped<IClickHouseConnectionProvider, TestAiClients>()
            .AddScoped<IColdStartMetricsProvider, TestAiClients>()
            .AddSingleton<IVectorStore, EngineTests.MemoryVectorStore>()
            .AddScoped<ITaskMiningOrchestrationService, TestOrchestration>()
            .BuildServiceProvider();
        _scope = _provider.CreateScope();
        await Get<TaskMiningDbContext>().Database.MigrateAsync();
        await using var recorder = new RecorderTables(new DbContextOptionsBuilder<TaskMiningDbContext>().UseNpgsql(_connection).Options);
        await recorder.Database.ExecuteSqlRawAsync(recorder.Database.GenerateCreateScript());
        await Get<SearchSettingsService>().SetProcessingStartAsync(new DateOnly(2026, 3, 2), None);
    }

    public async Task DisposeAsync()
    {
        if (_connection == "")
            return;
        _scope.Dispose();
        await _provider.DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        await using var server = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(_connection) { Database = "postgres" }.ConnectionString);
        await server.OpenAsync();
        await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{new NpgsqlConnectionStringBuilder(_connection).Database}\" WITH (FORCE)", server);
        await drop.ExecuteNonQueryAsync();
    }

    [PostgresFact]
    public async Task Training_ingests_the_bundle_and_the_operation_list_reads_it()
    {
        await Get<ITaskMiningOrchestrationService>().RunTrainNowAsync(None);

        var context = Get<TaskMiningDbContext>();
        var run = Assert.Single(context.Runs);
        Assert.True(run.Status == RunStatus.Completed, run.ErrorText);
        Assert.Equal($"2026-03-02..{DateTime.UtcNow.AddDays(-1):yyyy-MM-dd}", run.Period);
        Assert.Equal(run.Id, Assert.Single(context.Models).RunId);
        var operations = await Get<OperationReadService>().GetListAsync("", 0, 100, "", "", "");
        Assert.NotEmpty(operations.Items);
        Assert.Equal(context.Operations.Count(), operations.Total);
    }

    [PostgresFact]
    public async Task The_theme_list_keeps_the_themes_of_a_department()
    {
        var context = Get<TaskMiningDbContext>();
        context.Models.Add(new TaskMiningModel { RunId = 7, CreatedAt = DateTime.UtcNow });
        context.ProcessThemes.AddRange(new ProcessThemeRecord { RunId = 7, LocalId = 1, AutomationPotential = 40 },
            new ProcessThemeRecord { RunId = 7, LocalId = 2, LlmName = "Отчёты", AutomationPotential = 80 });
        context.EpisodeProcesses.Add(new EpisodeProcessRecord { RunId = 7, LocalId = 5, ThemeLocalId = 1 });
        context.TraceTimes.Add(new TraceTimeRecord { RunId = 7, TraceId = "3", Department = "Продажи" });
        await context.SaveChangesAsync();
        context.ProcessThemeOccurrences.Add(new ProcessThemeOccurrence { RunId = 7, ProcessThemeId = context.ProcessThemes.Single(t => t.LocalId == 1).Id, TraceId = "3" });
        await context.SaveChangesAsync();

        var all = await Get<ProcessThemeReadService>().GetListAsync(null, None);
        var sales = await Get<ProcessThemeReadService>().GetListAsync("Продажи", None);

        Assert.Equal(["Отчёты", "Тема 1"], all.Select(t => t.Name));
        Assert.Equal((1, 1), (Assert.Single(sales).LocalId, sales[0].ProcessesCount));
    }

    [PostgresFact]
    public async Task A_process_and_an_operation_of_another_department_are_neither_read_nor_renamed()
    {
        var context = Get<TaskMiningDbContext>();
        var start = new DateTime(2026, 3, 2, 9, 0, 0, DateTimeKind.Utc);
        context.Models.Add(new TaskMiningModel { RunId = 7, CreatedAt = DateTime.UtcNow });
        context.TraceTimes.Add(new TraceTimeRecord { RunId = 7, TraceId = "3", Department = "Продажи" });
        var process = new EpisodeProcessRecord { RunId = 7, LocalId = 5 };
        var operation = new OperationRecord { RunId = 7, LocalId = 2, Department = "Продажи", Sequence = ["1"] };
        context.AddRange(process, operation);
        await context.SaveChangesAsync();
        context.EpisodeProcessOccurrences.Add(new EpisodeProcessOccurrence { RunId = 7, EpisodeProcessId = process.Id, TraceId = "3", StartTs = start, EndTs = start.AddMinutes(1) });
        context.TraceOperations.Add(new TraceOperationRecord { RunId = 7, TraceId = "3", OperationId = operation.Id, StartTs = start, EndTs = start.AddMinutes(1), DurationS = 60 });
        await context.SaveChangesAsync();
        IReadOnlySet<string> accounting = new HashSet<string> { "Бухгалтерия" }, sales = new HashSet<string> { "Продажи" };
        var events = new NoEvents(context, Get<ModelStore>());

        Assert.Null(await events.GetEventsAsync(2, 3, 0, None, accounting));
        Assert.Equal((false, false), (await events.GetEventsAsync(2, 3, 0, None, sales) is null, await events.GetEventsAsync(2, 3, 0, None) is null));
        Assert.Null(await Get<ProcessCompositionService>().GetAsync(5, None, accounting));
        Assert.NotNull(await Get<ProcessCompositionService>().GetAsync(5, None, sales));
        var rename = Get<ShowcaseRenameService>();
        Assert.Equal((false, false), (await rename.RenameProcessAsync(5, "Чужой", None, accounting), await rename.RenameOperationAsync(2, "Чужая", None, accounting)));
        Assert.Equal((true, true), (await rename.RenameProcessAsync(5, "Продажа", None, sales), await rename.RenameOperationAsync(2, "Заявка", None, sales)));
    }

    [PostgresFact]
    public async Task Blacklisted_applications_stay_out_of_training()
    {
        await Get<SearchSettingsService>().ReplaceBlacklistAsync([" excel.exe ", "EXCEL.EXE", ""], None);
        Assert.Equal(["excel.exe"], await Get<SearchSettingsService>().GetBlacklistAsync(None));

        await Get<ITaskMiningOrchestrationService>().RunTrainNowAsync(None);

        var context = Get<TaskMiningDbContext>();
        Assert.NotEmpty(context.TraceOperations);
        Assert.DoesNotContain(context.TraceOperations, row => row.App == "excel.exe");
    }

    [PostgresFact]
    public async Task Unreadable_parameters_fail_the_run()
    {
        await Get<ITaskMiningOrchestrationService>().RunWithParamsAsync("{}", None);

        var run = Assert.Single(Get<TaskMiningDbContext>().Runs);
        Assert.Equal((RunStatus.Failed, RunErrorCodes.InvalidParameters), (run.Status, run.ErrorText));
        Assert.Empty(Get<TaskMiningDbContext>().Models);
    }

    [PostgresFact]
    public async Task A_scheduled_run_without_a_model_waits_for_enough_events()
    {
        await Get<ITaskMiningOrchestrationService>().RunScheduledAsync(None);

        Assert.Empty(Get<TaskMiningDbContext>().Runs);
    }

    // Opens the recorder tables that the context maps but leaves out of its migrations.
    private sealed class RecorderTables(DbContextOptions<TaskMiningDbContext> options) : TaskMiningDbContext(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            foreach (var entity in modelBuilder.Model.GetEntityTypes())
                entity.SetIsTableExcludedFromMigrations(entity.GetSchema() != "BusinessKit");
        }
    }

    // An occurrence's events without ClickHouse: none.
    private sealed class NoEvents(TaskMiningDbContext context, ModelStore modelStore) : OperationEventsService(context, modelStore, null!)
    {
        protected override IAsyncEnumerable<RawEvent> ReadEventsAsync(int traceId, DateTime start, DateTime end, CancellationToken cancellationToken) =>
            AsyncEnumerable.Empty<RawEvent>();
    }

    // Trigram embedder and echoing naming chat; no ClickHouse, and 1,000 events for the cold-start gate.
    private sealed class TestAiClients : ITaskMiningAiClients, IClickHouseConnectionProvider, IColdStartMetricsProvider
    {
        public string ConnectionString => "";

        public Task<TaskMiningAiClients> CreateAsync(bool includeChat, CancellationToken cancellationToken) =>
            Task.FromResult(new TaskMiningAiClients("trigram-16", new EngineTests.TrigramEmbedder(),
                includeChat ? new EngineTests.PromptEchoChat() : null));

        public Task<long> GetEventCountAsync(DateOnly fromDate, DateOnly toDate, CancellationToken cancellationToken) =>
            Task.FromResult(1_000L);
    }

    // Six days of one trace each, from the engine tests, in place of ClickHouse.
    private sealed class TestOrchestration(
        TaskMiningDbContext context, CSharpEngineRunner runner, BundleIngestService bundleIngest, ApplyIngestService applyIngest,
        ModelStore modelStore, HashCacheStore hashCache, TraceUserMatchingService matching, DepartmentMapBuilder departmentMap,
        ShowcaseReadService showcase, SearchSettingsService searchSettings, PromptService prompts, IClickHouseConnectionProvider clickHouse,
        IColdStartMetricsProvider coldStartMetrics, ITaskMiningAiClients aiClients, IOptions<TaskMiningProcessingSettings> options,
        ILogger<TaskMiningOrchestrationService> logger, IVectorStore store)
        : TaskMiningOrchestrationService(context, runner, bundleIngest, applyIngest, modelStore, hashCache, matching, departmentMap,
            showcase, searchSettings, prompts, clickHouse, coldStartMetrics, aiClients, options, logger)
    {
        protected override IEventSource CreateEventSource(DateOnly from, DateOnly to) =>
            new EngineTests.ListSource(Enumerable.Range(0, 6).SelectMany(day => EngineTests.Day(day + 1, day)).ToList());

        protected override Task<IVectorStore> CreateVectorStoreAsync(int runId, string embedderModel, CancellationToken cancellationToken) =>
            Task.FromResult(store);
    }
}
