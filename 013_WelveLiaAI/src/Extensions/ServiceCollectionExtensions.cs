/*
 * Registers the AI layer's services with the dependency-injection container, in two tiers. The
 * core tier binds the agent options, the OCEL event store, identity matching and the Discovery
 * engine. The full tier registers its own wider set: chat clients, memory, guard rails, ingestion,
 * tools, Discovery modules, process comparison and hosted workers. Callers choose between them
 * through the flag on AddWelveLiaAI, or pass an explicit chat-client factory through the second
 * overload. Several interfaces get many implementations registered in sequence, and the container
 * resolves these as collections in registration order. TryAdd calls let the private helpers run
 * more than once without creating duplicates.
 */
using ClickHouse.Client.ADO;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Agents;
using WelveLia.AI.Configuration;
using WelveLia.AI.HostedServices;
using WelveLia.AI.Infrastructure;
using WelveLia.AI.Models.Interaction;
using WelveLia.AI.Orchestration;
using WelveLia.AI.Services;
using WelveLia.AI.Services.Ingestion;
using WelveLia.AI.Services.AdaptiveEngine;
using WelveLia.AI.Services.BusinessProcesses;
using WelveLia.AI.Services.CorporateMemoryLearning;
using WelveLia.AI.Services.Graph;
using WelveLia.AI.Services.Intelligence;
using WelveLia.AI.Services.Intelligence.GraphCopilot;
using Skills = WelveLia.AI.Services.Intelligence.Skills;
using WelveLia.AI.Services.Discovery;
using WelveLia.AI.Services.Discovery.Actions;
using WelveLia.AI.Services.Discovery.Actions.Channels;
using WelveLia.AI.Services.Discovery.Actions.Executors;
using WelveLia.AI.Services.Discovery.Directives;
using Modules = WelveLia.AI.Services.Discovery.Modules;
using WelveLia.AI.Services.GuardRail;
using WelveLia.AI.Services.Identity;
using WelveLia.AI.Services.Identity.Matchers;
using WelveLia.Mining.Abstractions;
using WelveLia.Mining.Algorithms;
using WelveLia.Mining.Services;
using WelveLia.AI.Services.Metrics;
using WelveLia.AI.Services.MapGeneration;
using WelveLia.AI.Services.Memory;
using WelveLia.AI.Services.ModelCalibration;
using WelveLia.AI.Services.Mcp;
using WelveLia.AI.Services.Ocpm;
using WelveLia.AI.Services.Comparison;
using WelveLia.AI.Services.Comparison.Monitoring;
using WelveLia.AI.Services.Intelligence.Scenario;
using WelveLia.AI.Services.People;
using WelveLia.AI.Services.ProcessDescriptions;
using WelveLia.AI.Services.ProcessKnowledge;
using WelveLia.AI.Services.Telemetry;
using Microsoft.Agents.AI;
using Microsoft.Agents.AI.Hosting;
using WelveLia.AI.Services.Intelligence.Maf;
using Maf = WelveLia.AI.Services.Intelligence.Maf.Factories;
using WelveLia.AI.Services.Intelligence.Maf.Factories;
using WelveLia.AI.Services.Operator;
using WelveLia.AI.Tools;
using WelveLia.AI.Workflows;
using WelveLia.Domain.Identity.Configuration;
using AgentRunContext = WelveLia.AI.Services.Intelligence.Maf.AgentRunContext;

namespace WelveLia.AI.Extensions;

/// <summary>
/// Методы расширения для <see cref="IServiceCollection"/>: регистрация сервисов ИИ.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Ядро ИИ без tool-провайдеров: конфигурация агентов, сторе событий OCEL,
    /// сопоставление сотрудников и движок Discovery.
    /// </summary>
    public static IServiceCollection AddWelveLiaAICore(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Конфигурация MAF
        services.Configure<AgentSettings>(
            configuration.GetSection("Agents"));
        // Each Configure call binds one configuration section to an options type. A missing
        // section is not an error; the options then keep their default values.
        services.Configure<MultiAgentSystemSettings>(
            configuration.GetSection("MultiAgentSystem"));
        services.Configure<KnowledgeBaseSettings>(
            configuration.GetSection("KnowledgeBase"));
        services.Configure<IdentityResolutionOptions>(
            configuration.GetSection("IdentityResolution"));

        // Uses TryAdd internally, so running it again from another registration path adds no
        // second entry.
        services.AddProcessModelInteraction();
        services.AddScoped<IAgentSessionService, AgentSessionService>();

        // Единый сторе событий OCEL и его справочники.
        services.AddOcelEventStore(configuration);
        // Must come after AddOcelEventStore, because the reader it registers is obtained from the
        // scoped IOcelEventStore instance.
        services.AddOcpmAggregateReader();
        // TryAddScoped keeps any IBusinessProcessTraceLoader registered earlier instead of
        // replacing it.
        services.TryAddScoped<IBusinessProcessTraceLoader, BusinessProcessTraceLoader>();

        // Сопоставление субъекта журнала с сотрудником.
        services.AddScoped<IEmployeeIdentityService, EmployeeIdentityService>();
        // Порядок регистрации матчеров определяет порядок в коллекции.
        services.AddScoped<IExternalIdentityMatcher, ExternalIdExactMatcher>();
        // The e-mail matcher is registered second, so it comes after the external-id matcher in
        // the resolved collection.
        services.AddScoped<IExternalIdentityMatcher, ExternalEmailExactMatcher>();
        // The name heuristic is registered last, so any consumer that iterates the collection
        // reaches it after both exact matchers.
        services.AddScoped<IExternalIdentityMatcher, NameHeuristicMatcher>();
        // Scoped, so every service in one request scope shares the same unmapped-resource service
        // instance.
        services.AddScoped<IUnmappedResourceService, UnmappedResourceService>();

        // The resolver and the projector below are also scoped, so they live as long as the
        // request scope that created them.
        services.AddScoped<IResourceIdentityResolver, ResourceIdentityResolver>();

        services.AddScoped<IEmployeeOcelProjector, EmployeeOcelProjector>();

        // Движок автоматизации Discovery.
        services.AddSingleton<DiscoveryEngine>();
        // Resolves the launcher through the concrete singleton, so IDiscoveryLauncher and
        // DiscoveryEngine are the same instance. A plain AddSingleton<IDiscoveryLauncher,
        // DiscoveryEngine> would build a second, separate engine.
        services.AddSingleton<IDiscoveryLauncher>(provider => provider.GetRequiredService<DiscoveryEngine>());
        // TryAddSingleton leaves an earlier registration of these types in place.
        services.TryAddSingleton<VariantExtractor>();
        services.TryAddSingleton<IStableLayoutService, StableLayoutService>();
        return services;
    }

    /// <summary>Регистрирует контекст запроса ИИ и представление модели процесса.</summary>
    private static void AddProcessModelInteraction(this IServiceCollection services)
    {
        // Scoped, so one AiRequestContext is created per scope and shared by every consumer in it.
        services.TryAddScoped<AiRequestContext>();

        services.TryAddScoped<ProcessModelTool>();
    }

    /// <summary>
    /// Регистрирует сторе событий OCEL: ClickHouse, если задана строка подключения,
    /// иначе — ненастроенную заглушку.
    /// </summary>
    private static IServiceCollection AddOcelEventStore(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Read once, when services are registered; configuration changes made later do not reach
        // this closure.
        var clickhouseConnection = configuration.GetValue<string>("TaskMiningSettings:ClickhouseConnection");
        // The factory runs once per scope, so each scope gets its own store instance.
        services.AddScoped<IOcelEventStore>(provider =>
        {
            // A null, empty or whitespace-only connection string selects the unconfigured store
            // instead of the ClickHouse one.
            if (string.IsNullOrWhiteSpace(clickhouseConnection))
                return new UnconfiguredOcelEventStore();

            // The store receives a delegate rather than a connection, so each call to the delegate
            // opens a new ClickHouseConnection.
            return new OcelEventStore(
                () => new ClickHouseConnection(clickhouseConnection),
                provider.GetRequiredService<ILogger<OcelEventStore>>());
        });

        return services;
    }

    /// <summary>
    /// Чтение агрегатов OCPM (<see cref="IOcpmAggregateReader"/>) через сторе событий OCEL.
    /// </summary>
    private static IServiceCollection AddOcpmAggregateReader(this IServiceCollection services)
    {
        // Takes the scoped store and casts it with "as". If the store does not implement
        // IOcpmAggregateReader, resolving the reader throws InvalidOperationException at resolve
        // time, not at registration.
        return services.AddScoped<IOcpmAggregateReader>(provider =>
            provider.GetRequiredService<IOcelEventStore>() as IOcpmAggregateReader
            ?? throw new InvalidOperationException(
                $"Стор OCEL не реализует {nameof(IOcpmAggregateReader)}"));
    }

    /// <summary>
    /// Registers comparison, conformance, scope resolution, scenario, people-graph, agent-factory,
    /// audit and comparison-monitoring services. It is called from the full AddWelveLiaAI path.
    /// </summary>
    public static IServiceCollection AddProcessComparison(this IServiceCollection services)
    {
        services.AddScoped<SnapshotBuilder>();
        services.AddScoped<OcelWindowTraceReader>();
        services.AddScoped<CanonicalActivityResolver>();
        services.AddScoped<ComparisonDiffService>();
        services.AddScoped<ComparisonContextService>();
        services.AddScoped<WelveLia.AI.Services.Intelligence.Tools.ComparisonTools>();

        services.AddScoped<BpmnGraphFlattener>();
        services.AddScoped<BpmnSnapshotBuilder>();
        services.AddScoped<MapUpdateProposalService>();
        services.AddScoped<ComparisonGraphService>();

        // BPMN-конформанс
        services.AddScoped<BpmnControlFlowExtractor>();
        services.AddScoped<BpmnToPetriNetConverter>();
        services.AddScoped<PrecisionCalculator>();
        services.AddScoped<BpmnConformanceService>();
        // Registered as IConformanceMetricsProvider and therefore reachable through that
        // interface. The conformance helpers above are registered only as concrete types.
        services.AddScoped<IConformanceMetricsProvider, BpmnConformanceMetricsProvider>();

        services.AddScoped<ConformanceRunService>();

        // Both caches are scoped, so whatever they hold is discarded when the request scope ends.
        services.AddScoped<ComparisonEvaluationCache>();

        services.AddScoped<BusinessProcessScopeCache>();

        services.AddScoped<IAnalysisScopeResolver, AnalysisScopeResolver>();
        services.AddScoped<IProcessScopeResolver, ProcessScopeResolver>();

        services.AddScoped<WelveLia.AI.Services.BusinessProcesses.IIntentMapResolver,
            WelveLia.AI.Services.BusinessProcesses.IntentMapResolver>();

        services.AddScoped<BusinessProcessObservabilityService>();

        services.AddScoped<BusinessProcessNarrativeService>();

        services.AddScoped<IProcessMiningTelemetryProvider, ProcessMiningTelemetryProvider>();

        // These TryAdd calls keep any implementations registered earlier for the same interfaces.
        services.TryAddScoped<IDfgCompareService, DfgCompareService>();
        services.TryAddScoped<IScenarioService, ScenarioService>();
        // A singleton, so scenario projections persist across scopes for the lifetime of the
        // application, unlike the scoped services around it.
        services.TryAddSingleton<IScenarioProjectionStore, ScenarioProjectionStore>();
        services.TryAddScoped<IScenarioIntentCompiler, ScenarioIntentCompiler>();
        services.TryAddScoped<IInsightProofService, InsightProofService>();

        // Люди: роли участников, социальная сеть и сравнение графов людей.
        services.AddSingleton(RoleAttributionOptions.Default);
        services.AddSingleton(SocialNetworkOptions.Default);
        services.AddScoped<IRoleAttributionService, RoleAttributionService>();
        services.AddScoped<ISocialNetworkService, SocialNetworkService>();
        services.AddScoped<IPeopleGraphCompareService, PeopleGraphCompareService>();

        // MAF-инструменты и чат-клиенты с аудитом.
        services.AddScoped<MafObservabilityTools>();
        services.AddScoped<MafRcaTools>();
        services.AddScoped<PklContextProvider>();
        // Scoped, so the audit client and any other consumer within the same scope share a single
        // run context.
        services.AddScoped<AgentRunContext>();

        // Wraps the registered IChatClient so that calls pass through the audit writer. This
        // requires IChatClient, IAgentAuditWriter and a logger in the container;
        // GetRequiredService throws if one is absent.
        services.AddScoped<AuditTrailChatClient>(serviceProvider => new AuditTrailChatClient(
            serviceProvider.GetRequiredService<IChatClient>(),
            serviceProvider.GetRequiredService<IAgentAuditWriter>(),
            serviceProvider.GetRequiredService<AgentRunContext>(),
            serviceProvider.GetRequiredService<ILogger<AuditTrailChatClient>>()));
        // Decorates the audit client in turn, so a call made on this client passes through the
        // SignalR broadcaster layer, then the audit layer, then the base client.
        services.AddScoped<SignalRTransparencyChatClient>(serviceProvider => new SignalRTransparencyChatClient(
            serviceProvider.GetRequiredService<AuditTrailChatClient>(),
            serviceProvider.GetRequiredService<WelveLia.AI.Services.Intelligence.IIntelligenceHubBroadcaster>(),
            serviceProvider.GetRequiredService<ILogger<SignalRTransparencyChatClient>>()));

        // Each factory is added under IMafAgentFactory, so resolving IEnumerable<IMafAgentFactory>
        // yields them in this order.
        services.AddScoped<IMafAgentFactory, MafObservabilityAdvisorFactory>();
        services.AddScoped<IMafAgentFactory, MafRootCauseInvestigationFactory>();
        services.AddScoped<IMafAgentFactory, Maf.MafChatFactory>();
        services.AddScoped<IMafAgentFactory, Maf.MafUniversalFactory>();
        services.AddScoped<IMafAgentFactory, Maf.MafKnowledgeBaseFactory>();
        // Registered only under its concrete type. It is therefore absent from the
        // IMafAgentFactory collection and has to be requested by type.
        services.AddScoped<Maf.MafActivityInvestigatorFactory>();
        services.AddScoped<IMafAgentFactory, Maf.MafRcaParallelWorkflowFactory>();
        services.AddScoped<IMafAgentRegistry, MafAgentRegistry>();
        services.AddScoped<IMafAgentService, MafAgentService>();

        // Журнал аудита и персистентные сессии агентов.
        services.AddScoped<IAgentAuditWriter, AgentAuditWriter>();
        // Maps the AgentSessionStore type to the Postgres-backed implementation for each scope.
        services.AddScoped<AgentSessionStore, PostgresAgentSessionStore>();

        // Мониторинг правил сравнения.
        services.AddScoped<IComparisonRuleEvaluator, ComparisonRuleEvaluator>();
        services.AddScoped<IComparisonAlertDispatcher, ComparisonAlertDispatcher>();
        // Adds a further Discovery module; on the full path it follows all the modules registered
        // before AddProcessComparison is called.
        services.AddScoped<IDiscoveryModule, Modules.ComparisonMonitoringModule>();

        services.AddScoped<ComparisonRuleScheduler>();

        services.AddScoped<MonitorTool>();

        return services;
    }

    /// <summary>
    /// Full registration. With minimalRegistration true it returns only the core registrations;
    /// otherwise it registers the extended set listed below, which does not include the core tier's
    /// identity matchers or Discovery engine.
    /// </summary>
    public static IServiceCollection AddWelveLiaAI(
        this IServiceCollection services,
        IConfiguration configuration,
        bool minimalRegistration = false)
    {
        // Минимальная регистрация: только ядро.
        if (minimalRegistration)
            return services.AddWelveLiaAICore(configuration);

        // This path does not go through AddWelveLiaAICore, so these sections are bound here
        // on their own.
        services.Configure<AgentSettings>(
            configuration.GetSection("Agents"));
        services.Configure<MultiAgentSystemSettings>(
            configuration.GetSection("MultiAgentSystem"));
        services.Configure<KnowledgeBaseSettings>(
            configuration.GetSection("KnowledgeBase"));

        // === Регистрация агентов ===
        services.AddScoped<IChatClient>(ChatClientFactory.Create);
        services.AddScoped<ChatAgent>();
        services.AddScoped<KnowledgeBaseAgent>();
        services.AddScoped<UniversalWelveLiaAgent>();

        services.AddScoped<IVectorStoreService, VectorStoreService>();

        // === Семантическая память ===
        services.AddScoped<IPrivacyClassifier, PrivacyClassifier>();
        services.AddScoped<IMemoryExtractionService, MemoryExtractionService>();
        services.AddScoped<IHierarchicalMemoryStore, HierarchicalMemoryStore>();

        // === GUARD RAIL: Маршрутизатор задач ===
        // TaskRoutingConfig: биндинг из секции Ai:TaskRouting
        services.Configure<TaskRoutingConfig>(configuration.GetSection("Ai:TaskRouting"));
        // A singleton, so one classifier is built and shared for the life of the application,
        // while the router that uses the classifier is scoped.
        services.AddSingleton<IIntentClassifier, IntentClassifier>();
        services.AddScoped<ITaskRouter, TaskRouter>();

        // === GUARD RAIL: Guard Rail Engine (Input/Output фильтрация) ===
        services.AddScoped<IGuardRailEngine, GuardRailEngine>();

        // === GUARD RAIL: Процессное знание и адаптивный контекст ===
        services.AddSingleton<IDomainKnowledgeLayerService, DomainKnowledgeLayerService>();
        // Both knowledge-layer services are singletons, whereas the prompt composer and adaptive
        // engine are created per scope.
        services.AddSingleton<IProcessKnowledgeLayerService, ProcessKnowledgeLayerService>();
        services.AddScoped<IAdaptivePromptComposer, AdaptivePromptComposer>();
        services.AddScoped<IAdaptiveEngine, AdaptiveEngine>();

        // === Корпоративная память и калибровка ===
        services.AddScoped<IAnalysisSnapshotService, AnalysisSnapshotService>();
        services.AddScoped<IThresholdCalibrationService, ThresholdCalibrationService>();
        services.AddScoped<CalibrationProbeEvaluator>();
        services.AddScoped<IModelCalibrationService, ModelCalibrationService>();

        // === Graph / Case Store (AGE) ===
                services.AddScoped<IGraphRepository, AgeGraphRepository>();

        // === OCEL ===
                services.AddOcelEventStore(configuration);
                services.AddOcpmAggregateReader();

                services.TryAddScoped<IBusinessProcessTraceLoader, BusinessProcessTraceLoader>();

                services.TryAddSingleton<IDfgEnrichmentService, DfgEnrichmentService>();

                services.TryAddScoped<IDfgWindowService, DfgWindowService>();

        services.AddScoped<GraphAnalysisService>();

        // === Метрики процесса ===
                services.TryAddScoped<IProcessMetricService>(sp =>
        {
                    // Unlike AddOcelEventStore, this reads the connection string when the service
                    // is resolved, from the container's IConfiguration.
                    var appConfiguration = sp.GetRequiredService<IConfiguration>();
                    var connectionString = appConfiguration.GetValue<string>("TaskMiningSettings:ClickhouseConnection");
                    // A null or empty string yields a null connection factory. A whitespace-only
                    // string still produces a factory here, while AddOcelEventStore treats such a
                    // string as missing.
                    Func<ClickHouseConnection>? connectionFactory = string.IsNullOrEmpty(connectionString)
                ? null
                        : () => new ClickHouseConnection(connectionString);

            // Needs IMemoryCache and GraphAnalysisService in the container; GraphAnalysisService
            // is registered just above.
            return new ProcessMetricService(
                sp.GetRequiredService<IOcelEventStore>(),
                sp.GetRequiredService<IMemoryCache>(),
                sp.GetRequiredService<ILogger<ProcessMetricService>>(),
                connectionFactory,
                sp.GetRequiredService<GraphAnalysisService>());
        });

        // Called as a static method rather than through extension syntax; its TryAdd calls keep
        // the registrations single.
        AddProcessModelInteraction(services);

        // === Services: Orchestration ===
        services.AddScoped<IAgentExecutionService, AgentExecutionService>();
        // The same session service registration that the core tier makes, needed here because this
        // path skips the core.
        services.AddScoped<IAgentSessionService, AgentSessionService>();
        services.AddScoped<IAgentOrchestrator, AgentOrchestrator>();

        // === Services: Knowledge Base ===
        services.AddScoped<IKnowledgeBaseService, KnowledgeBaseService>();

        // === MAF Tools ===
        services.AddScoped<KnowledgeBaseTool>();
        services.AddScoped<DocumentationTool>();
        services.AddScoped<ProcessMapTool>();
        services.AddScoped<ProcessMapAnalysisTool>();
        services.AddScoped<ProcessMapCreationTool>();
        services.AddScoped<IProcessMapGenerator, ProcessMapGenerator>();
        // Structured directives from operator conversations.
        services.AddScoped<DirectiveTool>();

        // === Загрузка журналов событий ===
        //   EventLogCsvParser      – CSV;
        //   EventLogExcelParser    – Excel;
        //   ManualUploadService    – ручная загрузка файла;
        //   IColumnMappingAdvisor  – LLM подсказывает маппинг колонок;
        services.AddScoped<EventLogCsvParser>();
        services.AddScoped<EventLogExcelParser>();
        services.AddScoped<IManualUploadService, ManualUploadService>();
        services.AddScoped<IColumnMappingAdvisor, LlmColumnMappingAdvisor>();
        // AddOptions registers these options types without binding a configuration section in this
        // method.
        services.AddOptions<EventLogSpoolOptions>();
        services.AddOptions<IngestionWorkerOptions>();
                // The spool, job queue and cancellation registry are singletons, so scoped
                // producers and the hosted ingestion worker share one instance of each. The
                // claimer and runner are created per scope.
                services.AddSingleton<IEventLogSpool, FileSystemEventLogSpool>();
                services.AddSingleton<IIngestionJobQueue, ChannelIngestionJobQueue>();
                services.AddSingleton<IngestionCancellationRegistry>();
                services.AddScoped<IngestionJobClaimer>();
                services.AddScoped<EventLogIngestionRunner>();
        services.AddScoped<IObjectTypeColumnUpserter, ObjectTypeColumnUpserter>();
                services.AddSingleton<IDemoEventLogCatalog, DemoEventLogCatalog>();

        services.AddSingleton<IDiscoveryContextStore, InMemoryDiscoveryContextStore>();

        // === Оператор и MCP ===
        services.AddScoped<IPatDecryptor, DataProtectionPatDecryptor>();
        // A named client with default settings; consumers obtain it from IHttpClientFactory using
        // the name "McpTransport".
        services.AddHttpClient("McpTransport");
        services.AddSingleton<IMcpClientFactory, McpClientFactory>();
        services.AddScoped<IMcpOperatorService, McpOperatorService>();

        // === Универсальная выгрузка ===
        services.AddScoped<IIngestionService, IngestionService>();

        // A singleton shared by all scopes.
        services.AddSingleton<IngestionSignatureValidator>();

        // Секреты входа хранятся защищённо (Data Protection).
        services.AddScoped<IIngestionSecretProtector, DataProtectionIngestionSecretProtector>();

        // The first IDiscoveryModule on the full path. Those registered after it follow in order,
        // up to the comparison-monitoring module added by AddProcessComparison.
        services.AddScoped<IDiscoveryModule, Modules.IngestionToDiscoveryModule>();

        // === Инструменты ИИ ===
        services.AddScoped<WelveLia.AI.Services.Intelligence.Tools.DiscoveryTools>();
        services.AddScoped<WelveLia.AI.Services.Intelligence.Tools.OperatorTools>();
        services.AddScoped<ConfigureProjectTool>();
        services.AddScoped<ConfigurePropertyTemplatesTool>();
        // A single skill registry instance for the application; the skill tool that uses it is
        // created per scope.
        services.AddSingleton<Skills.ISkillRegistry, Skills.SystemSkillRegistry>();
        services.AddScoped<Skills.IntelligenceSkillTool>();
        services.AddScoped<WelveLia.AI.Services.Intelligence.IProcessIntelligenceAgent, WelveLia.AI.Services.Intelligence.ProcessIntelligenceAgent>();
        services.AddScoped<WelveLia.AI.Services.Intelligence.IIntelligenceContextBuilder, WelveLia.AI.Services.Intelligence.IntelligenceContextBuilder>();

        // === Директивы ===
        services.AddScoped<IDirectiveCompiler, DirectiveCompiler>();
        services.AddScoped<WelveLia.AI.Services.Intelligence.GraphCopilot.IGraphIntentCompiler, WelveLia.AI.Services.Intelligence.GraphCopilot.GraphIntentCompiler>();
        services.AddScoped<IDirectiveEvaluator, StructuredDirectiveEvaluator>();
        // Two evaluators under one interface; as a collection the structured evaluator comes
        // first, then the semantic one.
        services.AddScoped<IDirectiveEvaluator, SemanticDirectiveEvaluator>();

        // === Модули Discovery ===
        services.AddScoped<IDiscoveryModule, Modules.PigWriteModule>();
        services.AddScoped<IDiscoveryModule, Modules.ResourceMiningModule>();
                services.AddScoped<IDiscoveryModule, Modules.PerformanceMiningModule>();

        services.AddScoped<IFindingLifecycleService, FindingLifecycleService>();

        services.AddScoped<IInsightSuppressionService, InsightSuppressionService>();

        services.AddScoped<IDiscoveryModule, Modules.InsightModule>();

        services.AddScoped<IDiscoveryModule, Modules.PeopleInsightModule>();

        services.AddScoped<IDiscoveryModule, Modules.AutonomousRcaModule>();

        // === Действия автономного RCA ===
        services.AddScoped<IActionExecutor, CreateDirectiveExecutor>();
        // The executors form an IActionExecutor collection in this order: create directive, adjust
        // SLA, and the notification executor added below.
        services.AddScoped<IActionExecutor, AdjustSlaExecutor>();

        services.AddScoped<IActionDispatcher, ActionDispatcher>();

        // Уведомления через webhook.
        services.AddHttpClient("WebhookTransport", client =>
        {
            // Requests through this client that take longer than 10 seconds are cancelled, and
            // HttpClient reports this as a TaskCanceledException.
            client.Timeout = TimeSpan.FromSeconds(10);
        });
        // The webhook transport is registered as an IChannelTransport and uses the named client
        // configured above.
        services.AddScoped<IChannelTransport, WebhookTransport>();
        services.AddScoped<IActionExecutor, SendNotificationExecutor>();

        services.AddScoped<IDiscoveryModule, Modules.ImplementationModule>();

        services.AddScoped<IDiscoveryModule, Modules.OcelMaterializationModule>();

        services.AddScoped<IDiscoveryModule, Modules.OcpmDiscoveryModule>();

        // Last module registered before AddProcessComparison appends the comparison-monitoring
        // module.
        services.AddScoped<IDiscoveryModule, Modules.ObjectLifecycleModule>();

        // --- Инструменты -------------------------------------------------
        services.AddScoped<Services.Intelligence.Tools.OcpmTools>();
        services.AddScoped<Services.Intelligence.Tools.OcdmConfigurationTool>();
        services.AddScoped<Services.Intelligence.Tools.EventLogAttachmentTool>();
        services.AddScoped<Services.Intelligence.Tools.ChainAnalysisTool>();
        services.AddScoped<Services.Intelligence.Tools.CaseAnalysisTool>();
        services.AddScoped<Services.Intelligence.Tools.GraphIntentTool>();
        services.AddScoped<Services.Intelligence.Tools.SlaTargetTool>();
        services.AddScoped<Services.Intelligence.Tools.ProcessMetricsTool>();
        // TryAddScoped keeps an existing metric comparison service.
        services.TryAddScoped<Services.Metrics.IMetricComparisonService, Services.Metrics.MetricComparisonService>();
        // Сравнение периодов.
        services.AddScoped<Services.Intelligence.Tools.PeriodComparisonTool>();
        services.AddScoped<Services.Intelligence.Tools.AnalyticalMapSearchTool>();

        // Adds the comparison group, whose audit chat clients depend on the IChatClient registered
        // earlier in this method.
        AddProcessComparison(services);

        // --- Workflows ---
        services.AddScoped<AdaptiveMapQueryWorkflow>();
        services.AddScoped<ProcessMapAgentFactory>();
        services.AddScoped<ProcessMapCreationWorkflow>();

        // === Регистрация IHostedService ===
        services.AddHostedService<PipelineRecoveryHostedService>();
        services.AddHostedService<EventLogIngestionWorker>();
        services.AddHostedService<KnowledgeBaseIndexingHostedService>();

        services.AddScoped<WelveLia.AI.Tools.BusinessProcessTool>();

        return services;
    }

    /// <summary>
    /// Полный ИИ с явной фабрикой <see cref="IChatClient"/>.
    /// </summary>
    public static IServiceCollection AddWelveLiaAI(
        this IServiceCollection services,
        IConfiguration configuration,
        Func<IServiceProvider, IChatClient> chatClientFactory)
    {
        // Runs the full registration, which already registers IChatClient through
        // ChatClientFactory.Create.
        services.AddWelveLiaAI(configuration);
        // Appended after that first registration. A single resolution of IChatClient returns the
        // last registration, so this factory wins, while IEnumerable<IChatClient> returns both.
        services.AddScoped(chatClientFactory);
        return services;
    }
}
