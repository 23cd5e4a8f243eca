/*
 * Brings the application's databases to a usable state at startup and then runs one-time data
 * upgrades tied to the stored application version. Initialize creates the main PostgreSQL database
 * if it is missing and rejects stored versions below FirstSupportedVersion before any migration
 * runs. It then applies EF Core migrations to a fixed sequence of contexts, sets up the optional
 * AI database (only when pgvector is present) and the optional ClickHouse database, and purges
 * archived processes. After that it initializes data set schemas, seeds, and moves the version
 * forward. The helpers share the _psDbContext field, which Initialize sets, so they work only
 * while Initialize is running. Version gating runs as 0.9.0 stamped to 2.0.0, then product link
 * edges and connector anchors are upgraded, ending at 2.1.0.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Npgsql;
using Npgsql.EntityFrameworkCore.PostgreSQL;
using WelveLia.AI.Persistence;
using WelveLia.BusinessLayers.TaskRecoreder;
using WelveLia.Common;
using WelveLia.Domain.Core.Security.Entities;
using WelveLia.Domain.Core.Settings.Entity;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Entities.Approval;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Entities.Migration;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.Clickhouse;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Infrastructure.Persistence.Initialization;
using WelveLia.TaskMining.Persistence;
using WelveLia.Projections.Models;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Application.Interfaces.ProcessModeling.Tree;
using WelveLia.Services.BusinessProcesses;
using WelveLia.Services.Core.AccessRules;
using WelveLia.Services.Interfaces;
using WelveLia.Shared.Enums;

namespace WelveLia.Infrastructure.Persistence.Initialization;

/// <summary>
/// Entry point is Initialize; every other method is a private step that it calls, directly or
/// through another step.
/// </summary>
public class ApplicationDbInitializer
{
    private readonly CredentialsService _credentialsService;
    private readonly ApplicationDbSeeder _dbSeeder;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<ApplicationDbInitializer> _logger;
    /// <summary>
    /// Assigned in Initialize to a context that is disposed when Initialize returns, so the helpers
    /// that read this field must run inside that call.
    /// </summary>
    private PSDatabaseContext _psDbContext;
    private ExternalStorageDbContext _externalStorageDbContext;
    /// <summary>
    /// Settings are read once in the constructor; ConnectionString is the main database that
    /// Initialize creates and migrates.
    /// </summary>
    private readonly DatabaseSettings _dbSettings;
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly TelemetryDbContext _telemetryDbContext;
    private readonly AiDbContext _aiDbContext;
    private readonly TaskMiningDbContext _taskMiningDbContext;
    private readonly ISystemStaticRulesService _systemStaticRulesService;
    private readonly IConfiguration _configuration;
    private readonly IDateTimeProvider _dateTimeProvider;

    /// <summary>
    /// Stored version treated as a fresh install: EnsureUpgradePathSupportedAsync lets it through
    /// without parsing it, and StampFreshInstallVersionAsync replaces it with
    /// FirstSupportedVersion.
    /// </summary>
    private const string FreshInstallVersion = "0.9.0";

    /// <summary>
    /// Lowest stored version accepted for an upgrade, and also the exact version at which the
    /// product-link-edge build and the connector anchor migration run.
    /// </summary>
    private const string FirstSupportedVersion = "2.0.0";

    /// <summary>
    /// Only stores dependencies; no database is touched until Initialize runs.
    /// </summary>
    public ApplicationDbInitializer(
        ApplicationDbSeeder dbSeeder
        , IServiceProvider serviceProvider
        , ILogger<ApplicationDbInitializer> logger
        , CredentialsService credentialsService
        , IOptions<DatabaseSettings> dbSettings
        , DataProtectionKeysDbContext dataProtectionKeysDbContext
        , IServiceScopeFactory serviceScopeFactory
        , ISystemStaticRulesService systemStaticRulesService
        , TelemetryDbContext telemetryDbContext
        , IDateTimeProvider dateTimeProvider
        , AiDbContext aiDbContext
        , TaskMiningDbContext taskMiningDbContext
        , IConfiguration configuration
    )
    {
        _dbSeeder = dbSeeder;
        _serviceProvider = serviceProvider;
        _logger = logger;
        _credentialsService = credentialsService;
        _dbSettings = dbSettings.Value;
        _serviceScopeFactory = serviceScopeFactory;
        _systemStaticRulesService = systemStaticRulesService;
        _dateTimeProvider = dateTimeProvider;
        _aiDbContext = aiDbContext;
        _taskMiningDbContext = taskMiningDbContext;
        _telemetryDbContext = telemetryDbContext;
        _configuration = configuration;
    }

    /// <summary>
    /// Shared migration step: a context with no migrations compiled in is left alone, and
    /// MigrateAsync is called only when at least one migration is pending. For example, 5 known and
    /// 5 applied means nothing runs.
    /// </summary>
    private static async Task ApplyMigrationsAsync(DbContext context, CancellationToken token)
    {
        var migrations = context.Database.GetMigrations();
        if (!migrations.Any())
        {
            return;
        }

        var pendingMigrations = await context.Database.GetPendingMigrationsAsync(token);
        if (pendingMigrations.Any())
        {
            await context.Database.MigrateAsync(token);
        }
    }

    /// <summary>
    /// Connects to the "postgres" maintenance database rather than the target, because the AI
    /// database may not exist yet at this point.
    /// </summary>
    private async Task<bool> CheckVectorExtensionAvailableAsync(string connectionString)
    {
        try
        {
            // Подключаемся к базе postgres для проверки доступности расширения
            var builder = new NpgsqlConnectionStringBuilder(connectionString)
            {
                Database = "postgres"
            };

            await using var connection = new NpgsqlConnection(builder.ConnectionString);
            await connection.OpenAsync();

            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT EXISTS(SELECT 1 FROM pg_available_extensions WHERE name = 'vector')";
            var result = await command.ExecuteScalarAsync();

            // A true result needs the scalar to be a boolean true; anything else, including a
            // failed connection caught below, yields false, so the caller reports both cases as
            // "extension unavailable".
            return result is bool available && available;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "[AI Migrations] Failed to check vector extension availability. This may indicate connection issues or insufficient permissions.");
            return false;
        }
    }

    /// <summary>
    /// ClickHouse is optional: a blank connection string skips it, and a failure to create the
    /// database is logged as a warning so startup continues.
    /// </summary>
    private async Task EnsureClickhouseDatabaseIfConfiguredAsync(CancellationToken token)
    {
        var settings = _serviceProvider.GetRequiredService<IOptions<TaskMiningSettings>>();
        if (string.IsNullOrWhiteSpace(settings.Value.ClickhouseConnection))
        {
            return;
        }

        try
        {
            var factory = _serviceProvider.GetRequiredService<ClickhouseConnectionFactory>();
            await factory.CreateDatabaseIfNotExists();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "[ClickHouse] Не удалось создать базу OCEL-журнала на старте. Майнинг-аналитика будет недоступна, пока ClickHouse не поднимется.");
        }
    }

    /// <summary>
    /// Runs in a set order: resolve the connection string, confirm pgvector can be installed,
    /// create the database if needed, then migrate. Blank configuration or a missing extension
    /// skips the AI part with a log entry instead of failing startup.
    /// </summary>
    private async Task ApplyAiMigrationsIfConfiguredAsync(CancellationToken token)
    {
        var aiConnectionString = AiConnectionString.Resolve(_configuration);
        if (string.IsNullOrWhiteSpace(aiConnectionString))
        {
            _logger.LogWarning(
                "[AI Migrations] Строка подключения к базе не настроена — миграции AI пропущены.");
            return;
        }

        // Проверяем доступность pgvector перед применением миграций
        var vectorExtensionAvailable = await CheckVectorExtensionAvailableAsync(aiConnectionString);
        if (!vectorExtensionAvailable)
        {
            _logger.LogError(
                "[AI Migrations] Расширение PostgreSQL \'vector\' недоступно на сервере, миграции AI пропущены. Приложение работает без AI: «Аналитика процессов», база знаний и векторный поиск недоступны. Чтобы включить их, установите pgvector на сервере базы данных.");
            return;
        }

        _logger.LogInformation("[AI Migrations] Applying AI database migrations...");

        // Sits outside the try, so a failure while creating the database propagates and stops
        // Initialize. Only the missing-library case below is absorbed.
        await EnsureAiDatabaseExistsAsync(aiConnectionString, token);
        try
        {
            await ApplyMigrationsAsync(_aiDbContext, token);
        }
        catch (PostgresException exception) when (IsMissingVectorLibrary(exception))
        {
            // Библиотека vector отсутствует на сервере: AI — опциональный модуль,
            // поэтому запуск продолжается без него.
            _logger.LogError(exception,
                "[AI Migrations] Библиотека PostgreSQL \'vector\' недоступна на сервере, миграции AI пропущены. Приложение работает без AI: «Аналитика процессов», база знаний и векторный поиск недоступны. Переустановите pgvector для используемой версии PostgreSQL.");
            return;
        }

        _logger.LogInformation("[AI Migrations] AI database migrations applied successfully.");
    }

    /// <summary>
    /// Both conditions must hold: SQLSTATE 58P01 is PostgreSQL's undefined_file error, and the
    /// message must name the vector library path. Other file errors still propagate.
    /// </summary>
    internal static bool IsMissingVectorLibrary(PostgresException exception)
    {
        return exception.SqlState == "58P01"
               && exception.MessageText.Contains("$libdir/vector", StringComparison.Ordinal);
    }

    /// <summary>
    /// Checks and creates the target database while connected to "postgres", because a database
    /// cannot be created from a connection to itself.
    /// </summary>
    private async Task EnsureAiDatabaseExistsAsync(string connectionString, CancellationToken token)
    {
        // Парсим connection string для получения имени БД
        var builder = new NpgsqlConnectionStringBuilder(connectionString);
        var databaseName = builder.Database;

        // Подключаемся к postgres для проверки/создания БД
        builder.Database = "postgres";
        var masterConnection = builder.ConnectionString;

        await using var connection = new NpgsqlConnection(masterConnection);
        await connection.OpenAsync(token);

        // Проверяем существование БД
        await using var checkCommand = connection.CreateCommand();
        checkCommand.CommandText = "SELECT 1 FROM pg_database WHERE datname = @name";
        // The existence check is parameterized; a null name is sent as DBNull.
        checkCommand.Parameters.AddWithValue("name", (object?)databaseName ?? DBNull.Value);
        // The query returns a row only when the database exists, so a null scalar means it is
        // absent.
        var exists = await checkCommand.ExecuteScalarAsync(token) != null;

        if (!exists)
        {
            _logger.LogInformation("[AI Migrations] Creating AI database '{Database}'...", databaseName);

            await using var createCommand = connection.CreateCommand();
            // CREATE DATABASE takes no parameters, so the name is quoted as an identifier with
            // embedded quotes doubled; a name like a"b becomes "a""b".
            createCommand.CommandText = $"CREATE DATABASE \"{databaseName?.Replace("\"", "\"\"")}\"";
            await createCommand.ExecuteNonQueryAsync(token);

            _logger.LogInformation("[AI Migrations] AI database '{Database}' created successfully.",
                databaseName);
        }
    }

    /// <summary>
    /// Order matters: the database must exist, the version check runs before any migration,
    /// migrations run before seeding, and seeding runs before the version-gated upgrades. An
    /// exception from an unguarded step aborts startup.
    /// </summary>
    public async Task Initialize(CancellationToken token)
    {
        // Returns true only when this call created the database.
        var freshDatabase = await PostgresDatabaseInitializer.CreateIfNotExistsAsync(
            _dbSettings.ConnectionString,
            token);

        if (freshDatabase)
        {
            _logger.LogInformation("Main database created successfully.");
        }


        // Options are built here rather than taken from DI; UseVector is registered so the main
        // model's vector-typed properties can be mapped.
        var psDbContextOptions =
            new DbContextOptionsBuilder<PSDatabaseContext>()
                .UseNpgsql(_dbSettings.ConnectionString, npg => { npg.UseVector(); })
                .Options;

        await using var masterContext = new PSDatabaseContext(psDbContextOptions);
        _psDbContext = masterContext;

        // The scope supplies scoped contexts that are disposed at the end of this block.
        using (var scope = _serviceScopeFactory.CreateScope())
        {
            var dataProtectionKeysDbContext =
                scope.ServiceProvider.GetRequiredService<DataProtectionKeysDbContext>();

            var telemetryDbContext =
                scope.ServiceProvider.GetRequiredService<TelemetryDbContext>();

            var externalStorageDbContext =
                scope.ServiceProvider.GetRequiredService<ExternalStorageDbContext>();

            var auditDbContext =
                scope.ServiceProvider.GetRequiredService<AuditDbContext>();

            // Проверяем поддерживаемость апгрейда ДО миграций: если версия ниже
            // 2.x, схема БД содержит карты старой архитектуры, и миграции
            // пытаться применять бессмысленно.
            await EnsureUpgradePathSupportedAsync(token);

            // These calls are not guarded, so any migration error stops startup. The AI,
            // ClickHouse and purge steps log their own failures and let the sequence continue.
            await ApplyMigrationsAsync(_psDbContext, token);
            await ApplyMigrationsAsync(dataProtectionKeysDbContext, token);
            await ApplyMigrationsAsync(telemetryDbContext, token);
            await ApplyMigrationsAsync(auditDbContext, token);
            await ApplyAiMigrationsIfConfiguredAsync(token);
            await EnsureClickhouseDatabaseIfConfiguredAsync(token);
            await ApplyMigrationsAsync(_taskMiningDbContext, token);

            // Runs only after every migration above has finished; it is skipped when no AI
            // connection string is configured.
            await PurgeArchivedBusinessProcessesAsync(token);

            // Same rule as ApplyMigrationsAsync, written inline for the external storage context.
            var externalStorageMigrations = externalStorageDbContext.Database.GetMigrations();
            if (externalStorageMigrations.Any())
            {
                var pendingMigrations =
                    await externalStorageDbContext.Database.GetPendingMigrationsAsync(token);
                if (pendingMigrations.Any())
                {
                    await externalStorageDbContext.Database.MigrateAsync(token);
                }
            }

            // Both initializers come from the root provider, not from the scope above. The second
            // one runs synchronously.
            var dataSetSchemasInitializer = _serviceProvider.GetRequiredService<DataSetSchemasInitializer>();
            await dataSetSchemasInitializer.InitializeAsync(token);

            var dataSetMigrationsInitializer = _serviceProvider.GetRequiredService<DataSetMigrationsInitializer>();
            dataSetMigrationsInitializer.Initialize();

            // When the main database is unreachable here, key setup, seeding and all version
            // upgrades are skipped without an error.
            var canConnect = await _psDbContext.Database.CanConnectAsync(token);
            if (canConnect)
            {
                // Key info is added only when no credential rows exist yet, so restarts do not
                // duplicate it.
                if (!_psDbContext.CredentialInfos.Any())
                {
                    _credentialsService.AddKeyInfo(_psDbContext);
                }

                // WaitAsync lets cancellation end the wait even if the seeder itself ignores the
                // token.
                await _dbSeeder.SeedDatabaseAsync(_psDbContext, token).WaitAsync(token);

                // Stamping comes first so that a fresh install (0.9.0) reaches 2.0.0 and then
                // takes both upgrade steps below in the same run.
                await StampFreshInstallVersionAsync(token);
                // Single() throws if AppVersions has zero rows or more than one, so seeding must
                // leave exactly one row.
                if (_psDbContext.AppVersions.Single().CurrentVersion == FirstSupportedVersion)
                {
                    await EnsureProductLinkEdgesBuiltAsync();
                }

                // Миграция коннекторов handle → anchor (2.0.0 → 2.1.0).
                if (_psDbContext.AppVersions.Single().CurrentVersion == FirstSupportedVersion)
                {
                    await MigrateConnectorAnchors_2_1_0();
                }

                // Flushes any changes still tracked on the main context before the scope closes.
                _psDbContext.SaveChanges();
            }
        }
        return;
    }

    /// <summary>
    /// Чистка архивных проектов. Ошибка не прерывает запуск —
    /// чистка повторится при следующем запуске.
    /// </summary>
    private async Task PurgeArchivedBusinessProcessesAsync(CancellationToken token)
    {
        // Uses the same blank-AI-connection test as the AI migrations, so the purge is skipped
        // whenever that database was not set up.
        if (string.IsNullOrWhiteSpace(AiConnectionString.Resolve(_configuration)))
        {
            return;
        }

        try
        {
            // The runner is resolved from its own scope, which is disposed once the purge ends.
            using var scope = _serviceScopeFactory.CreateScope();
            await scope.ServiceProvider
                .GetRequiredService<ArchivedBusinessProcessPurgeRunner>()
                .RunAsync(token);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception,
                "[ArchivedBusinessProcessPurge] Чистка архивных проектов не выполнена — повторится при следующем запуске.");
        }
    }

    /// <summary>
    /// Accepted: no readable version (no connection or no table), the fresh-install value, or a
    /// parsable version of at least 2.0.0. Anything else throws. Example: "2.5.0" passes, while
    /// "1.8.3" and an unparsable string throw.
    /// </summary>
    private async Task EnsureUpgradePathSupportedAsync(CancellationToken token)
    {
        var currentVersion = await ReadAppVersionAsync(token);
        if (currentVersion is null || currentVersion == FreshInstallVersion)
        {
            return;
        }

        if (Version.TryParse(currentVersion, out var parsed)
            && parsed >= Version.Parse(FirstSupportedVersion))
        {
            return;
        }

        throw new InvalidOperationException(
            $"Обновление с версии {currentVersion} напрямую не поддерживается: в базе остались карты " +
            $"старой архитектуры, а их перевод на событийную модель из приложения удалён. Обновитесь сначала " +
            $"на 2.5, дождитесь завершения миграции и только затем ставьте текущую версию.");
    }

    private async Task<string?> ReadAppVersionAsync(CancellationToken token)
    {
        // Treated as "no version" so a database that cannot be reached yet is not rejected here.
        if (!await _psDbContext.Database.CanConnectAsync(token))
        {
            return null;
        }

        // Сырым SQL, не через <see cref="AppVersions"/>: модель может уже не
        // сойтись со схемой старой версии — ровно той ситуацией, с которой метод
        // и разбирается. Сначала проверяется существование таблицы.
        var connection = _psDbContext.Database.GetDbConnection();
        // The connection is opened only if EF had it closed and is closed again only in that case,
        // so EF's connection state is left as it was found.
        var openedHere = connection.State != ConnectionState.Open;
        if (openedHere)
        {
            await connection.OpenAsync(token);
        }

        try
        {
            await using var existsCommand = connection.CreateCommand();
            existsCommand.CommandText =
                "SELECT to_regclass('\"BusinessKit\".\"AppVersions\"') IS NOT NULL";
            // to_regclass returns NULL for a missing table, so the query yields a boolean; "is
            // true" also covers a null scalar.
            var tableExists = await existsCommand.ExecuteScalarAsync(token) is true;
            if (!tableExists)
            {
                return null;
            }

            await using var versionCommand = connection.CreateCommand();
            versionCommand.CommandText = "SELECT \"CurrentVersion\" FROM \"BusinessKit\".\"AppVersions\" LIMIT 1";
            // Returns null when the table is empty or the value is not a string.
            return await versionCommand.ExecuteScalarAsync(token) as string;
        }
        finally
        {
            if (openedHere)
            {
                await connection.CloseAsync();
            }
        }
    }

    /// <summary>
    /// Changes the version only when it equals FreshInstallVersion and saves at once, so later
    /// reads of AppVersions see 2.0.0.
    /// </summary>
    private async Task StampFreshInstallVersionAsync(CancellationToken token)
    {
        var appVersion = _psDbContext.AppVersions.Single();
        if (appVersion.CurrentVersion != FreshInstallVersion)
        {
            return;
        }

        appVersion.CurrentVersion = FirstSupportedVersion;
        await _psDbContext.SaveChangesAsync(token);
    }

    /// <summary>
    /// Builds synthetic maps in the main context: 1000 root maps, each with 1 to 19 spaces, and
    /// each space holding a chain of 1 to 9 child maps. Everything is saved in one SaveChangesAsync
    /// at the end.
    /// </summary>
    private async Task ResearchPerformance()
    {
        // Fixed actor id used as creator and last modifier for every generated map and approval
        // process.
        var CurrentTestUserActorId = new Guid("ec95d0c5-e8ec-4418-afb5-ac09b9671cc2");
        var count = 1000;

        // Shared timestamp: the child loop reassigns it, so every root after the first gets the
        // time of the last child created before it.
        var createdOn = DateTime.UtcNow;

        var random = new Random();

        ApprovalState GetRandomState()
        {
            var states = new[]
            {
                ApprovalState.Created,
                ApprovalState.Approval,
                ApprovalState.Approved,
                ApprovalState.NeedsRevision,
                ApprovalState.InEditing
            };

            // Next has an exclusive upper bound, so the index covers all five states.
            var index = random.Next(0, states.Length);
            return states[index];
        }

        foreach (var num in Enumerable.Range(0, count))
        {
            var id = Guid.NewGuid();
            var rootState = GetRandomState();
            var title = string.Join(" ", new[] { "Fake space", num.ToString() });

            var analyticHierarchyEntity = AnalyticHierarchy.CreateRoot(
                id,
                title,
                1,
                "workflow",
                createdOn);

            var productHierarchyEntity = ProductHierarchy.CreateRoot(
                id,
                title,
                1,
                "workflow",
                createdOn);

            var map = new Map
            {
                Id = id,
                Title = title,
                Notation = "workflow",
                Level = 1,
                CreatedBy = CurrentTestUserActorId,
                CreatedOn = createdOn,
                LastModifiedBy = CurrentTestUserActorId,
                LastModifiedOn = createdOn,
                ApprovalProcess = new ApprovalProcess
                {
                    Id = Guid.NewGuid(),
                    MapId = id,
                    CurrentState = rootState,
                    CreatedBy = CurrentTestUserActorId,
                    CreatedOn = createdOn,
                    LastModifiedBy = CurrentTestUserActorId,
                    LastModifiedOn = createdOn,
                    Histories = new List<ApprovalProcessHistory>(1)
                    {
                        new ApprovalProcessHistory
                        {
                            Id = Guid.NewGuid(),
                            ActionType = ApprovalHistoryActionType.StatusChanged,
                            ActionPayloadJson = System.Text.Json.JsonSerializer.Serialize(new { NewState = rootState }),
                            ChangedOn = createdOn,
                        }
                    },
                },
                AnalyticHierarchy = analyticHierarchyEntity,
                ProductHierarchy = productHierarchyEntity,
            };

            _psDbContext.Maps.Add(map);

            // Создаем под карты
            var countChildMap = random.Next(1, 10);
            var spaceCounts = random.Next(1, 20);
            var state = GetRandomState();
            foreach (var spaceNum in Enumerable.Range(0, spaceCounts))
            {
                // Each space starts again from the root's path, so its children form their own
                // chain under the root.
                var ltreeParentId = analyticHierarchyEntity.Path;

                var identifier = $"{spaceNum + 1}";

                foreach (var childNum in Enumerable.Range(0, countChildMap))
                {
                    createdOn = DateTime.UtcNow;

                    var childId = Guid.NewGuid();
                    // The identifier grows with each child. For space 1 the first three children
                    // get "1.", "1..1" and "1..1.2", because child 0 appends an empty segment.
                    identifier = string.Join(".", new[] { identifier, childNum > 0 ? childNum.ToString() : "" });
                    var childTitle =
                        string.Join("-", new[] { identifier, "Fake process", spaceNum.ToString(), childNum.ToString() });
                    // The level grows with the chain depth: 2 for the first child, up to 10 for
                    // the ninth. It stays within byte range.
                    var childLevel = (byte)(2 + childNum);

                    var analyticHierarchyEntityChild = AnalyticHierarchy.CreateWithParent(
                        childId,
                        ltreeParentId,
                        childTitle,
                        childLevel,
                        "workflow",
                        createdOn);

                    var productHierarchyEntityChild = ProductHierarchy.CreateWithParent(
                        childId,
                        ltreeParentId,
                        childTitle,
                        childLevel,
                        "workflow",
                        createdOn);

                    var mapChild = new Map
                    {
                        Id = childId,
                        Title = childTitle,
                        Notation = "workflow",
                        Level = (byte)(2 + childNum),
                        CreatedBy = CurrentTestUserActorId,
                        CreatedOn = createdOn,
                        LastModifiedBy = CurrentTestUserActorId,
                        Identifier = identifier,
                        LastModifiedOn = createdOn,
                        ApprovalProcess = new ApprovalProcess
                        {
                            Id = Guid.NewGuid(),
                            MapId = childId,
                            CurrentState = state,
                            CreatedBy = CurrentTestUserActorId,
                            CreatedOn = createdOn,
                            LastModifiedBy = CurrentTestUserActorId,
                            LastModifiedOn = createdOn,
                            Histories = new List<ApprovalProcessHistory>(1)
                            {
                                new ApprovalProcessHistory
                                {
                                    Id = Guid.NewGuid(),
                                    ActionType = ApprovalHistoryActionType.StatusChanged,
                                    ActionPayloadJson = System.Text.Json.JsonSerializer.Serialize(new { NewState = state }),
                                    ChangedOn = createdOn,
                                }
                            },
                        },
                        AnalyticHierarchy = analyticHierarchyEntityChild,
                        ProductHierarchy = productHierarchyEntityChild,
                    };

                    // The next child is created under this child's path, so the children of a
                    // space nest one inside another rather than sitting side by side.
                    ltreeParentId = analyticHierarchyEntityChild.Path;

                    _psDbContext.Maps.Add(mapChild);
                }
            }
        }

        await _psDbContext.SaveChangesAsync();
    }

    #region Connector anchors in 2.1.0

    #region Connector anchor upgrade (2.0.0 → 2.1.0)

    /// <summary>
    /// Миграция коннекторов handle → anchor напрямую в PostgreSQL, без загрузки
    /// агрегатов: обновляются события, снапшоты карт и проекции карт.
    /// После обработки версия приложения устанавливается в 2.1.0.
    /// </summary>
    private async Task MigrateConnectorAnchors_2_1_0()
    {
        // Steps run in order: events, then map snapshots, then map projections, over one raw
        // Npgsql connection. The version moves to 2.1.0 only after all three finish.
        _logger.LogInformation("[MigrateConnectorAnchors] Старт миграции коннекторов handle → anchor");

        var timer = Stopwatch.StartNew();

        // Uses EF's own connection, cast to NpgsqlConnection for array parameters; it is opened
        // only if closed and closed only in that case.
        var connection = (NpgsqlConnection)_psDbContext.Database.GetDbConnection();
        var shouldClose = connection.State != ConnectionState.Open;
        if (shouldClose)
            await connection.OpenAsync();

        int updatedEvents;
        int updatedSnapshots;
        int updatedProjections;
        // There is no transaction, and each row update commits on its own. If a step throws, the
        // version stays at 2.0.0 and the next start goes over every row again.
        try
        {
            updatedEvents = await UpgradeConnectorEventsAsync(connection);
            updatedSnapshots = await UpgradeConnectorSnapshotsAsync(connection);
            updatedProjections = await UpgradeConnectorProjectionsAsync(connection);
        }
        finally
        {
            if (shouldClose)
                await connection.CloseAsync();
        }

        // Set through EF after the raw connection work; SaveChangesAsync persists the new version.
        _psDbContext.AppVersions.Single().CurrentVersion = "2.1.0";
        await _psDbContext.SaveChangesAsync();

        timer.Stop();
        _logger.LogInformation(
            "[MigrateConnectorAnchors] Готово за {Duration}мс. Событий: {Events}, снапшотов: {Snapshots}, проекций: {Projections}",
            timer.ElapsedMilliseconds,
            updatedEvents,
            updatedSnapshots,
            updatedProjections);
    }

    // типы событий, чьи коннекторы нужно апгрейдить
    private static readonly string[] ConnectorAnchorEventTypes =
    [
        "ConnectorAddedToMap",
        "ConnectorReconnected",
        "ConnectorHandlesAndWaypointsUpdated"
    ];

    /// <summary>
    /// Reads every matching event into memory first, because Npgsql allows only one active reader
    /// per connection and the updates need the same connection.
    /// </summary>
    private async Task<int> UpgradeConnectorEventsAsync(NpgsqlConnection connection)
    {
        // сначала забираем ключ и полезную нагрузку — агрегаты не поднимаются
        var rows = new List<(long Key, string Json)>();

        await using (var select = connection.CreateCommand())
        {
            // EventData is cast to text for reading and cast back with ::jsonb when written.
            select.CommandText = "SELECT \"EventSequenceId\", \"EventData\"::text FROM \"EventStore\".\"Events\" " +
                                 "WHERE \"EventType\" = ANY(@types)";
            select.Parameters.AddWithValue("types", ConnectorAnchorEventTypes);

            await using var reader = await select.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                rows.Add((reader.GetInt64(0), reader.GetString(1)));
        }

        var updated = 0;
        foreach (var row in rows)
        {
            // A payload that is not a JSON object (an array or a JSON null) is skipped. Invalid
            // JSON throws from Parse and aborts the whole migration.
            if (System.Text.Json.Nodes.JsonNode.Parse(row.Json) is not System.Text.Json.Nodes.JsonObject document ||
                !ConnectorAnchorJsonUpgrader.UpgradeSameLevel(document))
                continue;

            await using var update = connection.CreateCommand();
            update.CommandText = "UPDATE \"EventStore\".\"Events\" SET \"EventData\" = @json::jsonb " +
                                 "WHERE \"EventSequenceId\" = @key";
            // The row is written back only when UpgradeSameLevel reports a change, and the
            // returned count includes only those rows.
            update.Parameters.AddWithValue("json", document.ToJsonString());
            update.Parameters.AddWithValue("key", row.Key);
            await update.ExecuteNonQueryAsync();
            updated++;
        }

        return updated;
    }

    /// <summary>
    /// Only MapAggregate snapshots are read. Their "connectors" property (matched case-sensitively)
    /// must be an array, and each object element is upgraded in place.
    /// </summary>
    private async Task<int> UpgradeConnectorSnapshotsAsync(NpgsqlConnection connection)
    {
        var rows = new List<(long Key, string Json)>();

        await using (var select = connection.CreateCommand())
        {
            select.CommandText = "SELECT \"SnapshotSequenceId\", \"Data\"::text FROM \"EventStore\".\"Snapshots\" " +
                                 "WHERE \"AggregateType\" = 'MapAggregate'";

            await using var reader = await select.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                rows.Add((reader.GetInt64(0), reader.GetString(1)));
        }

        var updated = 0;
        foreach (var row in rows)
        {
            if (System.Text.Json.Nodes.JsonNode.Parse(row.Json) is not System.Text.Json.Nodes.JsonObject document ||
                document["connectors"] is not System.Text.Json.Nodes.JsonArray connectors)
                continue;

            var touched = false;
            foreach (var connector in connectors)
            {
                if (connector is System.Text.Json.Nodes.JsonObject node &&
                    ConnectorAnchorJsonUpgrader.UpgradeSameLevel(node))
                    touched = true;
            }

            // The whole snapshot document is rewritten only when at least one connector changed.
            if (!touched)
                continue;

            await using var update = connection.CreateCommand();
            update.CommandText = "UPDATE \"EventStore\".\"Snapshots\" SET \"Data\" = @json::jsonb " +
                                 "WHERE \"SnapshotSequenceId\" = @key";
            update.Parameters.AddWithValue("json", document.ToJsonString());
            update.Parameters.AddWithValue("key", row.Key);
            await update.ExecuteNonQueryAsync();
            updated++;
        }

        return updated;
    }

    /// <summary>
    /// Here the column itself is the connector array. UpgradeIntoData is applied instead of
    /// UpgradeSameLevel, and rows are addressed by the MapId and BranchId pair.
    /// </summary>
    private async Task<int> UpgradeConnectorProjectionsAsync(NpgsqlConnection connection)
    {
        // поле Connectors — массив коннекторов карты
        var rows = new List<(Guid MapId, Guid BranchId, string Json)>();

        await using (var select = connection.CreateCommand())
        {
            select.CommandText = "SELECT \"MapId\", \"BranchId\", \"Connectors\"::text FROM \"BusinessKit\".\"MapProjections\" " +
                                 "WHERE \"Connectors\" IS NOT NULL";

            await using var reader = await select.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                rows.Add((reader.GetGuid(0), reader.GetGuid(1), reader.GetString(2)));
        }

        var updated = 0;
        foreach (var row in rows)
        {
            // A column value that is not a JSON array is skipped.
            if (System.Text.Json.Nodes.JsonNode.Parse(row.Json) is not System.Text.Json.Nodes.JsonArray connectors)
                continue;

            var touched = false;
            foreach (var connector in connectors)
            {
                if (connector is System.Text.Json.Nodes.JsonObject node &&
                    ConnectorAnchorJsonUpgrader.UpgradeIntoData(node))
                    touched = true;
            }

            if (!touched)
                continue;

            await using var update = connection.CreateCommand();
            update.CommandText = "UPDATE \"BusinessKit\".\"MapProjections\" SET \"Connectors\" = @json::jsonb " +
                                 "WHERE \"MapId\" = @mapId AND \"BranchId\" = @branchId";
            // The upgraded array, not a wrapping object, is written back.
            update.Parameters.AddWithValue("json", connectors.ToJsonString());
            update.Parameters.AddWithValue("mapId", row.MapId);
            update.Parameters.AddWithValue("branchId", row.BranchId);
            await update.ExecuteNonQueryAsync();
            updated++;
        }

        return updated;
    }

    #endregion

    #region ProductLinkEdges build (1.x → 2.0.0)

    /// <summary>
    /// Построение проекции <see cref="ProductLinkEdge"/> для существующих карт:
    /// обходит последние PublishedVersions, загружает агрегат карты по версии основного
    /// потока и вставляет рёбра parent→child для вложенных карт.
    ///
    /// При рестарте посреди миграции возобновляет незавершённый MigrationRun.
    ///
    /// На некорректных данных (агрегат не найден или не загружается, ребёнок уже
    /// привязан к другой карте) — пишет в лог и продолжает.
    /// </summary>
    private async Task EnsureProductLinkEdgesBuiltAsync()
    {
        // Построение уже завершалось (успешно или с ошибками) — повторно не запускаем.
        var existingRun =
            await _psDbContext.MigrationRuns
                .AnyAsync(r => r.Name == "ProductLinkEdges_Build" &&
                               (r.Status == MigrationRunStatus.Completed ||
                                r.Status == MigrationRunStatus.Failed));

        // A run that ended Completed or Failed blocks any new build, so a failed build is not
        // retried automatically; only a Running run is resumed.
        if (existingRun)
        {
            return;
        }

        // Keeps one row per map, the one with the highest PublishedVersionNumber. For example,
        // versions 1, 2 and 3 of a map yield version 3.
        var publishedVersions =
            await _psDbContext.PublishedVersions
                .AsNoTracking()
                .GroupBy(p => p.MapId)
                .Select(g => g.OrderByDescending(x => x.PublishedVersionNumber).First())
                .ToListAsync();

        // No MigrationRun is written in this case, so the same check repeats on every start while
        // the version stays 2.0.0.
        if (publishedVersions.Count == 0)
        {
            _logger.LogInformation("[ProductLinkEdges] Нет PublishedVersions — пропускаем построение рёбер");
            return;
        }

        // Создаём или возобновляем MigrationRun
        MigrationRun? run =
            await _psDbContext.MigrationRuns
                .FirstOrDefaultAsync(r => r.Name == "ProductLinkEdges_Build" &&
                                         r.Status == MigrationRunStatus.Running);

        // A resumed run keeps its original TotalMaps. Every map is scanned again, and those
        // already processed are skipped through parentsWithEdges below.
        if (run != null)
        {
            _logger.LogInformation(
                "[ProductLinkEdges] Возобновление после перезапуска. Опубликованных карт: {Count}"
                , publishedVersions.Count);
        }
        else
        {
            // BatchSize is recorded for reference; the loop's save interval is the literal 50
            // further down.
            run = new MigrationRun
            {
                Id = Guid.NewGuid(),
                Name = "ProductLinkEdges_Build",
                Status = MigrationRunStatus.Running,
                StartedAt = DateTimeOffset.UtcNow,
                TotalMaps = publishedVersions.Count,
                BatchSize = 50,
                MigrationVersion = FirstSupportedVersion
            };

            _psDbContext.MigrationRuns.Add(run);
            await _psDbContext.SaveChangesAsync();

            _logger.LogInformation(
                "[ProductLinkEdges] Запуск построения рёбер для {Count} опубликованных карт"
                , publishedVersions.Count);
        }

        var timer = Stopwatch.StartNew();

        // Existing non-deleted edges are loaded once; the two sets built from them are then kept
        // current in memory during the loop.
        var existingEdges =
            await _psDbContext.ProductLinkEdges
                .AsNoTracking()
                .Where(e => !e.IsDeleted)
                .Select(e => new { e.ParentMapId, e.ChildMapId })
                .ToListAsync();

        // A parent with any saved edge counts as done. A parent whose nested maps all belonged to
        // others has no edge and is processed again on a resume.
        var parentsWithEdges = new HashSet<Guid>(existingEdges.Select(e => e.ParentMapId));
        var alreadyAttachedChildren = new HashSet<Guid>(existingEdges.Select(e => e.ChildMapId));

        using var scope = _serviceProvider.CreateScope();
        var aggregateRepository =
            scope.ServiceProvider.GetRequiredService<IAggregateRepository<MapAggregate>>();

        var createdEdges = 0;
        var skippedMaps = 0;
        var failedMaps = 0;
        var processedMaps = 0;
        // One timestamp is shared by every edge created in this run.
        var now = DateTimeOffset.UtcNow;

        foreach (var pending in publishedVersions)
        {
            processedMaps++;

            // У карты уже есть рёбра — пропускаем
            if (parentsWithEdges.Contains(pending.MapId))
            {
                skippedMaps++;
                continue;
            }

            try
            {
                // Загружаем до последней версии основного потока
                var loadVersion = pending.MainStreamVersion > 0
                    ? pending.MainStreamVersion
                    : long.MaxValue;

                // The method takes no token, so loads cannot be cancelled.
                var parentAggregate = await aggregateRepository.LoadAsync(
                    pending.MapId,
                    pending.SourceBranchId,
                    loadVersion,
                    CancellationToken.None);

                if (parentAggregate is null)
                {
                    _logger.LogWarning(
                        "[ProductLinkEdges] Агрегат не найден: MapId={MapId}, BranchId={BranchId}"
                        , pending.MapId, pending.SourceBranchId);
                    failedMaps++;
                    continue;
                }

                // Nodes without a nested map are ignored, and repeated references to the same
                // child collapse to one edge.
                var nestedMapIds = parentAggregate.Nodes
                    .Where(n => n.NestedMapId.HasValue)
                    .Select(n => n.NestedMapId.Value)
                    .Distinct()
                    .ToArray();

                foreach (var nestedMapId in nestedMapIds)
                {
                    // A child can have only one parent edge. The first parent in publishedVersions
                    // order claims it, and that order is not fixed by the query.
                    if (alreadyAttachedChildren.Contains(nestedMapId))
                    {
                        _logger.LogDebug(
                            "[ProductLinkEdges] Ребёнок {ChildId} уже привязан к другому родителю, пропускаем (parent={ParentId})"
                            , nestedMapId, pending.MapId);
                        continue;
                    }

                    _psDbContext.ProductLinkEdges.Add(new ProductLinkEdge
                    {
                        ParentMapId = pending.MapId,
                        ChildMapId = nestedMapId,
                        BranchId = pending.SourceBranchId,
                        LastUpdatedAt = now,
                        IsDeleted = false
                    });

                    // Первый встреченный родитель владеет ребром
                    alreadyAttachedChildren.Add(nestedMapId);
                    createdEdges++;
                }
            }
            catch (Exception ex)
            {
                // A failure on one map is counted and the loop goes on. Edges already added for
                // that map stay tracked and are saved with the next batch.
                _logger.LogError(ex, "[ProductLinkEdges] Ошибка при обработке карты {MapId}", pending.MapId);
                failedMaps++;
            }

            // Saves after every 50 processed maps, skipped and failed ones included. For example,
            // 120 maps save at 50 and 100, and the last 20 are saved after the loop.
            if (processedMaps % 50 == 0)
            {
                await _psDbContext.SaveChangesAsync();

                _logger.LogInformation(
                    "[ProductLinkEdges] Прогресс: {Processed}/{Total} карт, создано {Edges} рёбер"
                    , processedMaps, publishedVersions.Count, createdEdges);
            }
        }

        await _psDbContext.SaveChangesAsync();
        // Detaches every tracked entity. The run is then re-read fresh, and AppVersions is loaded
        // again when Initialize reads it next.
        _psDbContext.ChangeTracker.Clear();

        run = await _psDbContext.MigrationRuns.FirstAsync(r => r.Id == run.Id);
        // Any failed map marks the whole run Failed, which still blocks later runs through the
        // check at the top.
        run.Status = failedMaps > 0 ? MigrationRunStatus.Failed : MigrationRunStatus.Completed;
        run.CompletedAt = DateTimeOffset.UtcNow;
        // Only maps that completed without skip or failure are counted. For example, 120
        // processed, 10 skipped and 2 failed give 108.
        run.CompletedMaps = processedMaps - skippedMaps - failedMaps;
        run.FailedMaps = failedMaps;
        run.SkippedMaps = skippedMaps;
        run.TotalDurationMs = timer.ElapsedMilliseconds;

        await _psDbContext.SaveChangesAsync();

        timer.Stop();
        _logger.LogInformation(
            "[ProductLinkEdges] Завершено за {Duration}мс. Создано {Edges} рёбер для {Maps} карт. Пропущено: {Skipped}, ошибки: {Failed}"
            , timer.ElapsedMilliseconds, createdEdges, publishedVersions.Count, skippedMaps, failedMaps);

        // The product tree is rebuilt from the saved edges, using the same scope as the aggregate
        // repository.
        var treeMaterializer = scope.ServiceProvider.GetRequiredService<ITreeMaterializerService>();

        await treeMaterializer.RebuildProductTreeAsync(CancellationToken.None);
        _logger.LogInformation("[ProductLinkEdges] Продуктовое дерево пересобрано");
    }

    #endregion
    #endregion
}
