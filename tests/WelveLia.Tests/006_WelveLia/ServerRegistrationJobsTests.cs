using FluentValidation;
using Hangfire;
using Mapster;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using WelveLia.Application.Commands.Map.Connectors;
using WelveLia.Application.Commands.Map.Nodes;
using WelveLia.Application.Common.Interfaces;
using WelveLia.Application.Common.Services;
using WelveLia.Application.DTOs.ProcessModeling.ApprovalTemplates;
using WelveLia.Application.Identity.Roles;
using WelveLia.Application.Interfaces.OrgStructure;
using WelveLia.Application.Interfaces.ProcessModeling.Approval;
using WelveLia.Application.Validators.ProcessModeling;
using WelveLia.ChromiumCore.Extensions;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Hubs;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Notification;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Infrastructure;
using WelveLia.Mappings.Resolvers;
using WelveLia.Services.Core.AccessRules;
using WelveLia.Services.Core.Audit;
using WelveLia.Services.DataSets.Import;
using WelveLia.Services.DownloadWizard;
using WelveLia.Services.Files;
using WelveLia.Services.ImportMapFromJson;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.Interfaces.NotationConnectionsValidator;
using WelveLia.Services.Interfaces;
using WelveLia.Services.NotationConnectionsValidator.NotationsRule;
using WelveLia.Services.NotationConnectionsValidator;
using WelveLia.Services.ProcessModeling.Map.Export.Implementations;
using WelveLia.Services.ProcessModeling.Map.Export;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Services;
using WelveLia.Shared.Constants;
using WelveLia.Domain.Core.Settings.Enums;
using Xunit;

namespace WelveLia.Tests.Server;

/// <summary>The jobs through the services as the server registers them (AddInfrastructure on a fresh test database).</summary>
// One collection: Hangfire's storage is process-wide, so these run one after another.
[Collection("Server registration")]
public class ServerRegistrationJobsTests
{
    internal static async Task WithServer(Func<IServiceProvider, Task> job)
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "srv_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            var db = new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString;
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "006_WelveLia", "appsettings.json"))) root = Path.GetDirectoryName(root)!;
            // The server's own settings file, with the databases pointed at the fresh one.
            var configuration = new ConfigurationBuilder().AddJsonFile(Path.Combine(root, "006_WelveLia", "appsettings.json")).AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["DatabaseSettings:ConnectionString"] = db,
                ["DatabaseSettings:ProtectionKeysConnectionString"] = db,
                ["HangfireSettings:Storage:ConnectionString"] = db,
            }).Build();
            var services = new ServiceCollection().AddSingleton<IConfiguration>(configuration).AddLogging();
            await services.AddInfrastructure(configuration, Path.GetTempPath());
            // What Program.cs registers besides AddInfrastructure (the jobs' part of it).
            services.AddTransient<ISerializerService, NewtonSoftService>();
            var mapster = Mapster.TypeAdapterConfig.GlobalSettings;
            mapster.Default.MaxDepth(4);
            mapster.Default.PreserveReference(true);
            mapster.Scan(typeof(Program).Assembly);
            services.AddSingleton(mapster).AddScoped<MapsterMapper.IMapper, MapsterMapper.ServiceMapper>();
            services.AddScoped<IValidator<ApprovalTemplateDto>, ApprovalTemplateDtoValidator>()
                .AddScoped<IStageValidator, ApprovalStageDtoValidator>()
                .AddScoped<IValidator<ApprovalStageDto>, ApprovalStageDtoValidator>()
                .AddScoped<IValidator<ApproverDto>, ApprovalDtoValidator>()
                .AddScoped<ILdapUserConnectorResolver, LdapUserConnectorResolver>()
                .AddScoped<IOpenIdUserConnectorResolver, OpenIdUserConnectorResolver>()
                .AddScoped<IRoleService, RoleService>()
                .AddScoped<UsersService>()
                .AddScoped<CredentialsService>()
                .AddScoped<BusinessProcessesService>()
                .AddScoped<INotificationService, NotificationService>()
                .AddScoped<MapCompilationService>()
                .AddScoped<ISearchService, SearchService>()
                .AddScoped<IExternalLinksService, ExternalLinksService>()
                .AddScoped<IDownloadWizardService, DownloadWizardService>()
                .AddScoped<IFilesWithCacheService, FilesWithCacheService>()
                .AddScoped<IImportMapFromJsonService, ImportMapFromJsonService>()
                .AddScoped<IDataSetImportService, DataSetImportService>()
                .AddScoped<INotationValidatorFactory, NotationValidatorFactory>()
                .AddKeyedScoped<INotationValidator, ArchiMateNotationValidator>("archimate")
                .AddScoped<DataSetsService>()
                .AddScoped<FilesService>()
                .AddScoped<IndexesDatabaseService>()
                .AddScoped<IPmmExportNotificationPublisher, PmmExportNotificationPublisher>()
                .AddSingleton<TokenLifetimeService>()
                .AddSingleton<CompetitiveLicenseService>()
                .AddHttpClient()
                .AddChromiumCore()
                .AddSingleton<NotationsRuleService>();
            await using var sp = services.BuildServiceProvider();
            using var scope = sp.CreateScope();
            var ps = scope.ServiceProvider.GetRequiredService<PSDatabaseContext>();
            await ps.Database.EnsureCreatedAsync();
            // What the server's startup ensures next: the audit database and the data-set schemas.
            await scope.ServiceProvider.GetRequiredService<AuditDbContext>().Database.MigrateAsync();
            await scope.ServiceProvider.GetRequiredService<WelveLia.Infrastructure.Persistence.Initialization.DataSetSchemasInitializer>().InitializeAsync();
            // The server's own seeding (roles, admin, licence record, settings, catalogs, notations).
            await scope.ServiceProvider.GetRequiredService<WelveLia.Infrastructure.Persistence.Initialization.ApplicationDbSeeder>().SeedDatabaseAsync(ps, default);
            // The approval settings row, which a migrated database carries: approval on.
            ps.Settings.Add(new WelveLia.Domain.Core.Settings.Entity.Setting { Key = (int)SettingsKey.agreement, Value = "{\"settings\":{\"Enabled\":{\"type\":\"bool\",\"value\":\"true\"}}}" });
            await ps.SaveChangesAsync();
            // The Hangfire storage, which the server's host takes up when it starts.
            sp.GetRequiredService<IGlobalConfiguration>();
            await job(scope.ServiceProvider);
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }

    // A map is drawn (two nodes and a connector), forked into a branch, and the fork's draft is published.
    [Fact]
    public Task MapDrawnForkedAndPublished() => WithServer(async sp =>
    {
        var maps = sp.GetRequiredService<IMapApplicationService>();
        var userId = Guid.NewGuid();
        var (mapId, draft) = await maps.CreateNewMapAsync("Order", Notations.BPMN, 1, userId, null!);
        var (a, b, callout) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var type = Notations.GetElements(Notations.BPMN).First();
        var anchor = new ConnectorAnchor(0.5, 0.5);
        var (version, _) = await maps.ApplyBatchChangesToDraftAsync(new UserDto(userId, null, "User"), mapId, draft,
        [
            new AddNodeMapCommand { ActionId = Guid.NewGuid(), NodeId = a, X = 0, Y = 0, Width = 100, Height = 50, Type = type, Label = "Take" },
            new AddNodeMapCommand { ActionId = Guid.NewGuid(), NodeId = b, X = 200, Y = 0, Width = 100, Height = 50, Type = type, Label = "Pay" },
            new AddConnectorMapCommand { ActionId = Guid.NewGuid(), ConnectorId = Guid.NewGuid(), FromNodeId = a, ToNodeId = b,
                Type = WelveLia.Shared.Enums.ConnectionType.Default, SourceAnchor = anchor, TargetAnchor = anchor },
            new WelveLia.Application.Commands.Map.Calloout.AddCalloutMapCommand { ActionId = Guid.NewGuid(), CalloutId = callout, NodeId = a, X = 0, Y = 80, Width = 80, Height = 40 },
        ]);
        // The canvas the client reads, as the projection outbox worker writes it.
        await ActivatorUtilities.CreateInstance<WelveLia.Services.ProcessModeling.Projections.ProjectionOutboxWorker>(sp).ProcessBatchAsync(default);
        var canvas = await sp.GetRequiredService<PSDatabaseContext>().MapProjections.SingleAsync(m => m.MapId == mapId && m.BranchId == draft);
        Assert.Equal((a, b), (canvas.Connectors.Single().Source, canvas.Connectors.Single().Target));
        Assert.Equal(callout, canvas.Callouts.Single().Id);

        var fork = await maps.ForkMapAsync(mapId, draft, version, "Variant", userId);
        var forked = await maps.GetMapVersionAsync(mapId, fork, long.MaxValue);
        Assert.Equal(2, forked.Nodes.Count);
        Assert.Single(forked.Connectors);

        var published = await maps.PublishDraftAsNewMainlineAsync(mapId, fork, userId);
        Assert.True(await maps.IsBranchPublishedAsync(published.TargetBranchId));
    });
}
