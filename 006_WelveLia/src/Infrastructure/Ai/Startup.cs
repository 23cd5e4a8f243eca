/*
 * Registers the AI, ingestion, process-discovery and task-mining services in the
 * dependency-injection container through one extension method, AddAi. Most services are scoped, so
 * each request or background scope gets its own instances. Singletons hold state shared across
 * scopes, such as the ingestion queue and spool, the cancellation registry, rate limiters and the
 * pgvector-enabled data source keyed "AI". The memory options and the AI connection string are
 * read once while registering, but the ClickHouse connection string is read again each time a
 * process metric service is built. Interfaces with several implementations, such as discovery
 * modules, action executors, watch strategies and directive evaluators, are added repeatedly so
 * consumers can take them all as an enumerable in registration order.
 */
using System;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Npgsql;
using WelveLia.AI.Configuration;
using WelveLia.AI.Extensions;
using WelveLia.AI.HostedServices;
using WelveLia.AI.Infrastructure;
using WelveLia.AI.Services.Audit;
using WelveLia.AI.Services.ChatAttachments;
using WelveLia.AI.Services.AdaptiveEngine;
using WelveLia.AI.Services.EntityResolution;
using WelveLia.AI.Services.Identity;
using WelveLia.AI.Services.Memory;
using WelveLia.AI.Services.Mcp;
using WelveLia.AI.Services.Operator;
using WelveLia.AI.Services.MapGeneration;
using WelveLia.AI.Services.Metrics;
using WelveLia.AI.Services.Ingestion;
using WelveLia.AI.Services.Comparison.Monitoring;
using WelveLia.AI.Services.ProcessKnowledge;
using WelveLia.AI.Services.ProcessDescriptions;
using WelveLia.AI.Services.TokenTracking;
using WelveLia.AI.Services.Discovery;
using WelveLia.AI.Services;
using WelveLia.AI.Services.Discovery.Modules;
using WelveLia.AI.Services.Discovery.Actions;
using WelveLia.AI.Services.Discovery.Actions.Channels;
using WelveLia.AI.Services.Discovery.Actions.Executors;
using WelveLia.AI.Services.Discovery.Directives;
using WelveLia.AI.Services.Intelligence;
using WelveLia.Infrastructure.Ai.BiExports;
using WelveLia.Infrastructure.Ai.Interfases;
using WelveLia.Infrastructure.Ai.Services;
using WelveLia.Helpers.DocPreprocessor.Abstractions;
using WelveLia.Helpers.DocPreprocessor.Converters;
using WelveLia.Infrastructure.Ai.Services.Embedding;
using WelveLia.Infrastructure.Ai.Services.ImageExtraction;
using WelveLia.Infrastructure.Ai.Services.Parsers;
using WelveLia.Infrastructure.Ai.Services.Verification;
using WelveLia.Infrastructure.Ai.Services.Mappers;
using WelveLia.Infrastructure.Ai.Services.DiagramExtraction;
using WelveLia.Infrastructure.Ai.Services.Layout;
using WelveLia.Infrastructure.Identity;
using WelveLia.AI.Services.CorporateMemoryLearning;
using WelveLia.Mining.Abstractions;
using WelveLia.AI.Services.Discovery.Ml;
using WelveLia.AI.Services.Graph;
using WelveLia.AI.Services.Intelligence.GraphCopilot;
using WelveLia.AI.Services.Intelligence.Scenario;
using WelveLia.AI.Services.Intelligence.Skills;
using WelveLia.AI.Services.Intelligence.Tools;
using WelveLia.AI.Services.ConversationHistory;
using WelveLia.AI.Services.Watcher;
using WelveLia.AI.Services.Watcher.Strategies;
using WelveLia.AI.Tools;
using WelveLia.Application.Interfaces.Ai;
using WelveLia.Application.Interfaces.ProcessModeling;
using WelveLia.Common;
using WelveLia.Mining.Algorithms;
using WelveLia.Services.AiAssistant.SessionState;
using WelveLia.Services.AiWizard;
using WelveLia.Services.AutoLayout;
using WelveLia.Services.BusinessProcesses;
using WelveLia.Services.AiAssistant;
using WelveLia.TaskMining.Extensions;
using WelveLia.Services.Interfaces;
using WelveLia.Services.OrgStructure;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Services.TaskMining;
using WelveLia.Services.Intelligence;
using WelveLia.Services;
using ClickHouse.Client.ADO;

namespace WelveLia.Infrastructure.Ai;

/// <summary>
/// Holds only the AddAi extension; being internal, it can be called only from this assembly.
/// </summary>
internal static class Startup
{

	/// <summary>
	/// Adds every registration to the given collection and returns that same collection, so calls
	/// can be chained. Several registrations read config while this method runs, not when services
	/// are resolved.
	/// </summary>
	internal static IServiceCollection AddAi(this IServiceCollection services, IConfiguration config)
	{
		// Builds a provider from the registrations made so far, only to obtain a logger.
		// ILoggerFactory must already be registered before AddAi runs, or GetRequiredService
		// throws InvalidOperationException. This provider and its instances are separate from the
		// container the application builds at the end.
		var provider = services.BuildServiceProvider();
		var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
		// FullName is null only for some generic or nested forms, so the short Name is the
		// fallback category.
		var logger = loggerFactory.CreateLogger(typeof(Startup).FullName ?? typeof(Startup).Name);

		// Document conversion services
		services.AddSingleton<IDocumentConverter, TxtToMarkdownConverter>();
		// Registered as a concrete type with no interface, so consumers must ask for
		// MarkdownConversionService itself.
		services.AddSingleton<MarkdownConversionService>();
		services.AddSingleton<IDocumentToMarkdownConverter, DocxToMarkdownConverter>();

		// AI Settings Provider
		services.AddScoped<IAiSettingsProvider, AiSettingsProvider>();

		// A singleton; per the comment on DiscoveryTools, it takes singleton tools when it builds
		// an agent, so anything it depends on directly must not be scoped.
		services.AddSingleton<IAiServiceFactory, AiServiceFactory>();

		// Called before the task-mining and AI-specific registrations below. Any service
		// registered both there and here resolves to the one added last.
		services.AddWelveLiaAICore(config);

		// The task-mining interfaces below are registered after this call, so these host
		// implementations are the last registrations of those interfaces.
		services.AddTaskMining(config);

		// The fully qualified names keep these task-mining types apart from same-named types in
		// the imported namespaces.
		services.AddScoped<WelveLia.TaskMining.Orchestration.ITaskMiningAiClients, WelveLia.Infrastructure.Ai.Services.TaskMiningAiClientsFactory>();

		// Task Mining orchestration helpers
		services.AddScoped<WelveLia.TaskMining.Orchestration.IClickHouseConnectionProvider,
			WelveLia.Services.TaskMining.HostClickHouseConnectionProvider>();
		// Scoped like its neighbours, so each scope builds its own metrics provider.
		services.AddScoped<WelveLia.TaskMining.Orchestration.IColdStartMetricsProvider,
			WelveLia.Services.TaskMining.HostColdStartMetricsProvider>();
		// The interface name and the implementation name differ in spelling; both are used exactly
		// as declared.
		services.AddScoped<WelveLia.TaskMining.Orchestration.ITvMilestoneSink,
			WelveLia.Services.TaskMining.HostTtvMilestoneSink>();
		// The cancellation goes through the Hangfire-based implementation; any code that cancels a
		// run job receives this one.
		services.AddScoped<WelveLia.TaskMining.Orchestration.IRunJobCanceller,
			WelveLia.Services.TaskMining.HangfireRunJobCanceller>();

		// Maps the process-modeling snapshot abstraction to the host's map implementation, one per
		// scope.
		services.AddScoped<IProcessModelSnapshotProvider,
			WelveLia.Services.ProcessModeling.Map.ProcessModelSnapshotProvider>();

		// ProcessDescriptionService needs the host assembly's IStringLocalizer<SharedResource>.
		services.AddScoped<ProcessDescriptionService>(provider =>
			ActivatorUtilities.CreateInstance<ProcessDescriptionService>(provider,
				provider.GetRequiredService<IStringLocalizer<SharedResource>>()));

		// Called as a plain static method rather than as an extension; it adds the
		// identity-resolution services to the same collection.
		IdentityResolutionStartup.AddIdentityResolution(services);
		// Singleton so that every request shares one limiter state; a scoped registration would
		// reset it per request.
		services.AddSingleton<IntelligenceRateLimiter>();
		// Singleton so a cancellation raised from one request can reach a generation running in
		// another scope.
		services.AddSingleton<IAiGenerationCancellation, AiGenerationCancellation>();
		services.AddScoped<WelveLia.Services.AiAssistant.Conversations.AiConversationService>();
		services.AddScoped<AiChatActivityService>();
		// Also a singleton, so its state spans all DFG replay requests.
		services.AddSingleton<WelveLia.AI.Services.Intelligence.DfgReplayRateLimiter>();

		// Singleton, so every scope reads the same flag values.
		services.AddSingleton<WelveLia.AI.Services.FeatureFlags.IFeatureFlagService,
			WelveLia.AI.Services.FeatureFlags.ConfigurationFeatureFlagService>();
		// A singleton broadcaster, so every caller pushes through one shared instance.
		services.AddSingleton<IIntelligenceHubBroadcaster, WelveLia.Hubs.IntelligenceHubBroadcaster>();
		services.AddSingleton<WelveLia.AI.Services.Intelligence.IDfgEnrichmentService,
			WelveLia.AI.Services.Intelligence.DfgEnrichmentService>();
		// The DFG replay, window, compare and layout services are scoped and may take the
		// singleton enrichment service above; the reverse would capture a scoped instance.
		services.AddScoped<WelveLia.AI.Services.Intelligence.IDfgReplayService,
			WelveLia.AI.Services.Intelligence.DfgReplayService>();
		services.AddScoped<WelveLia.AI.Services.Intelligence.IDfgWindowService,
			WelveLia.AI.Services.Intelligence.DfgWindowService>();
		services.AddScoped<WelveLia.AI.Services.Intelligence.IStableLayoutModelProvider,
			WelveLia.AI.Services.Intelligence.StableLayoutModelProvider>();
		services.AddScoped<WelveLia.AI.Services.Intelligence.IDfgCompareService,
			WelveLia.AI.Services.Intelligence.DfgCompareService>();
		services.AddScoped<WelveLia.AI.Services.Intelligence.Scenario.IScenarioService,
			WelveLia.AI.Services.Intelligence.Scenario.ScenarioService>();
		// The projection store is a singleton while the scenario service and compiler are scoped,
		// so only the store keeps data from one request to the next.
		services.AddSingleton<WelveLia.AI.Services.Intelligence.Scenario.IScenarioProjectionStore,
			WelveLia.AI.Services.Intelligence.Scenario.ScenarioProjectionStore>();
		services.AddScoped<WelveLia.AI.Services.Intelligence.Scenario.IScenarioIntentCompiler,
			WelveLia.AI.Services.Intelligence.Scenario.ScenarioIntentCompiler>();
		services.AddScoped<WelveLia.AI.Services.Intelligence.IInsightProofService,
			WelveLia.AI.Services.Intelligence.InsightProofService>();
		// Singleton, so one budget instance is shared by every scoped narration service resolved
		// below.
		services.AddSingleton<WelveLia.AI.Services.Intelligence.INarrationCostBudget,
			WelveLia.AI.Services.Intelligence.ConfigurationNarrationCostBudget>();
		services.AddScoped<WelveLia.AI.Services.Intelligence.IDfgNarrationService,
			WelveLia.AI.Services.Intelligence.DfgNarrationService>();
		services.AddScoped<WelveLia.AI.Services.Intelligence.IVariantNarrativeService,
			WelveLia.AI.Services.Intelligence.VariantNarrativeService>();
		// Singleton, so one limiter is shared across scopes, like the intelligence limiter.
		services.AddSingleton<IdentityResolutionRateLimiter>();

		services.AddScoped<ITokenUsageLogger, TokenUsageLogger>();
		// Scoped, so each scope gets its own store object.
		services.AddScoped<IHierarchicalMemoryStore, HierarchicalMemoryStore>();

		// Adaptive intelligence layer
		services.AddSingleton<IDomainKnowledgeLayerService, DomainKnowledgeLayerService>();
		// Both knowledge-layer services are singletons, while the composer and engine built on
		// them are scoped.
		services.AddSingleton<IProcessKnowledgeLayerService, ProcessKnowledgeLayerService>();
		services.AddScoped<IAdaptivePromptComposer, AdaptivePromptComposer>();
		services.AddScoped<IAdaptiveEngine, WelveLia.AI.Services.AdaptiveEngine.AdaptiveEngine>();

		// Decryption of stored personal access tokens goes through ASP.NET Core Data Protection,
		// scoped per request.
		services.AddScoped<IPatDecryptor, DataProtectionPatDecryptor>();

		// Adds a named HttpClient "McpTransport" with default settings; the returned builder is
		// discarded because nothing further is configured on it.
		_ = HttpClientFactoryServiceCollectionExtensions.AddHttpClient(services, "McpTransport");
		// A singleton factory, shared by every scoped operator service.
		services.AddSingleton<IMcpClientFactory, McpClientFactory>();
		services.AddScoped<IMcpOperatorService, McpOperatorService>();
		// Security-audit adapter, wrapped by the resilient decorator.
		services.AddScoped<IBusinessActivityAudit, WelveLia.Infrastructure.Audit.SecurityAuditBusinessActivityAudit>();
		// Scrutor's Decorate rewrites the existing registration, so resolving
		// IBusinessActivityAudit yields ResilientBusinessAudit wrapping the security-audit
		// adapter. It must come after the AddScoped, because it needs a registration to wrap.
		services.Decorate<IBusinessActivityAudit, WelveLia.Infrastructure.Audit.ResilientBusinessAudit>();
		services.AddScoped<EventLogCsvParser>();
		services.AddScoped<EventLogExcelParser>();
		services.AddScoped<IManualUploadService, ManualUploadService>();
		// Column-mapping advice for uploads comes from an LLM-backed advisor.
		services.AddScoped<IColumnMappingAdvisor, LlmColumnMappingAdvisor>();

		// Event-log ingestion options + async job pipeline
		_ = OptionsConfigurationServiceCollectionExtensions.Configure<EventLogSpoolOptions>(
			services,
			config.GetSection("Ai:EventLogSpool"));
		// Binds the worker options from Ai:IngestionWorker; a missing section leaves the defaults
		// of IngestionWorkerOptions.
		_ = OptionsConfigurationServiceCollectionExtensions.Configure<IngestionWorkerOptions>(
			services,
			config.GetSection("Ai:IngestionWorker"));
		// The spool and the job queue are singletons, so every scope that enqueues and the hosted
		// ingestion worker share one spool and one queue instance.
		services.AddSingleton<IEventLogSpool, FileSystemEventLogSpool>();
		services.AddSingleton<IIngestionJobQueue, ChannelIngestionJobQueue>();
		// Singleton so the worker pool sees the same registry the cancel endpoint targets.
		services.AddSingleton<IngestionCancellationRegistry>();
		// Claimer and runner are scoped, so each claimed job can be processed in its own scope.
		services.AddScoped<IngestionJobClaimer>();
		services.AddScoped<EventLogIngestionRunner>();
		services.AddScoped<IObjectTypeColumnUpserter, ObjectTypeColumnUpserter>();
		// Both demo catalogs are singletons, built once for the application lifetime.
		services.AddSingleton<IDemoEventLogCatalog, DemoEventLogCatalog>();
		services.AddSingleton<IDemoScenarioCatalog, DemoScenarioCatalog>();
		services.AddScoped<IOrgStructureDemoSeeder, OrgStructureDemoSeeder>();
		// Scoped, so each request gets its own ingestion service.
		services.AddScoped<IIngestionService, IngestionService>();

		services.AddScoped<IBusinessProcessPurgeService, BusinessProcessPurgeService>();
		// Registered as a concrete scoped runner with no interface.
		services.AddScoped<ArchivedBusinessProcessPurgeRunner>();

		// Ingestion secrets are protected with ASP.NET Core Data Protection, per scope.
		services.AddScoped<IIngestionSecretProtector, DataProtectionIngestionSecretProtector>();

		// File-format detection
		services.AddSingleton<IngestionSignatureValidator>();

		// Configure intelligence agent settings
		_ = OptionsConfigurationServiceCollectionExtensions.Configure<IntelligenceAgentSettings>(services, config.GetSection("Ai:IntelligenceAgent"));

		// IChatClient factory (per-request, respects runtime provider selection)
		services.AddScoped<IChatClient>(ChatClientFactory.Create);

		// The registry is a singleton while the tool that uses it is scoped.
		services.AddSingleton<ISkillRegistry, SystemSkillRegistry>();
		services.AddScoped<IntelligenceSkillTool>();

		// Process Discovery services
		services.AddSingleton<IDiscoveryContextStore, InMemoryDiscoveryContextStore>();
		// Singletons: the AI service factory (a singleton) takes them when it builds an agent; they open their own scopes.
		services.AddSingleton<DiscoveryTools>();
		// Registered as a concrete singleton, like DiscoveryTools.
		services.AddSingleton<OperatorTools>();

		// Process Orchestration services
		services.AddScoped<DirectiveTool>();
		// The orchestration tools are concrete scoped types, so they can take scoped services; the
		// singleton AI service factory must not take them directly.
		services.AddScoped<KnowledgeBaseTool>();
		services.AddScoped<DocumentationTool>();
		services.AddScoped<ConfigureProjectTool>();
		services.AddScoped<ConfigurePropertyTemplatesTool>();
		services.AddScoped<ConnectOperatorTool>();
		services.AddScoped<ProcessMapTool>();
		services.AddScoped<ProcessMapAnalysisTool>();
		services.AddScoped<ProcessMapCreationTool>();
		// Fully qualified to pick the MapGeneration pair among the imported namespaces.
		services.AddScoped<WelveLia.AI.Services.MapGeneration.IProcessMapGenerator, WelveLia.AI.Services.MapGeneration.ProcessMapGenerator>();
		services.AddScoped<MapGenerationService>();
		// Scoped, so session state lives only as long as the scope that resolved it.
		services.AddScoped<WelveLia.Services.AiAssistant.SessionState.AiSessionStateStore>();
		services.AddScoped<BusinessProcessTool>();

		// Intelligence Agent services
		services.AddScoped<IIntelligenceContextBuilder, IntelligenceContextBuilder>();
		// Scoped, so each request gets its own agent instance.
		services.AddScoped<IProcessIntelligenceAgent, ProcessIntelligenceAgent>();
		services.AddScoped<ExplainContextBuilder>();
		// Token estimation is a singleton, so one estimator instance serves every scope.
		services.AddSingleton<ITokenEstimator, TiktokenEstimator>();
		services.AddScoped<IConversationHistoryStore, ConversationHistoryStore>();
		services.AddScoped<IConversationWindowManager, ConversationWindowManager>();
		// Registered as a concrete scoped type with no interface.
		services.AddScoped<IntelligenceChatOrchestrator>();

		// Task Watcher background service.
		_ = services.Configure<TaskWatcherOptions>(config.GetSection("TaskWatcher"));
		// The watcher's registrar, resume and resolver services are scoped; the hosted
		// TaskWatcherService below is a singleton and can reach them only through a scope.
		services.AddScoped<WatchRegistrar>();
		services.AddScoped<AgentResumeService>();
		services.AddScoped<WatchResolver>();
		// Two ITaskWatchStrategy registrations: an IEnumerable<ITaskWatchStrategy> yields
		// extraction then discovery, while a single ITaskWatchStrategy resolves to the last one,
		// DiscoveryWatchStrategy.
		services.AddScoped<ITaskWatchStrategy, ExtractionWatchStrategy>();
		services.AddScoped<ITaskWatchStrategy, DiscoveryWatchStrategy>();
		// The resume orchestration is reached through an adapter type.
		services.AddScoped<IResumeOrchestrator, ResumeOrchestratorAdapter>();
		services.AddScoped<IResumeSignalRSender, ResumeSignalRSender>();
		// Registered as a singleton IHostedService, started and stopped with the host.
		services.AddHostedService<TaskWatcherService>();

		// Chat attachments — Excel/CSV uploads anchored to an AI chat conversation.
		_ = services.Configure<ChatAttachmentOptions>(config.GetSection("Ai:ChatAttachments"));
		// The storage is a singleton and the service over it scoped; the cleanup hosted service is
		// started with the host.
		services.AddSingleton<IChatAttachmentStorage, FilesystemChatAttachmentStorage>();
		services.AddScoped<IChatAttachmentService, ChatAttachmentService>();
		services.AddHostedService<ChatAttachmentCleanupHostedService>();

		// AI-Performance-Monitoring in-app notification dispatcher.
		services.AddScoped<IAiInAppNotifier, AiInAppNotifier>();

		// Processing Status Manager
		services.AddScoped<IProcessingStatusManager, ProcessingStatusManager>();

		// AI Wizard Integration Service
		services.AddScoped<IAiWizardIntegrationService, AiWizardIntegrationService>();
		// The message repository comes from the WelveLia.Repositories namespace, scoped per
		// request.
		services.AddScoped<WelveLia.Application.Interfaces.Ai.IAiMessageRepository, WelveLia.Repositories.AiMessageRepository>();

		// LLM Service - not functional without AI configuration from the database.
		services.AddScoped<LLMService>(sp =>
		{
			// Runs once per scope that asks for LLMService and logs through the logger created at
			// the top of AddAi.
			logger.LogDebug("LLMService requested, but will not be functional without AI configuration from database");
			return null!;
		});

		// ILLMService consumers receive CachedLLMService, not the LLMService registration above.
		services.AddScoped<ILLMService, CachedLLMService>();

		// Embeddings/completions CRUD settings (configured separately)
		_ = services.Configure<EmbeddingsSettings>(options => { });
		// The empty delegates bind nothing, so these options keep their type defaults unless other
		// code configures them.
		_ = services.Configure<CompletionSettings>(options => { });

		// Vector Store Services.
		var aiSettings = config.GetSection("Ai").Get<AiSettings>();
		// Tries three sources in turn: the Memory property of the bound Ai section, then the
		// Ai:Memory section, then a top-level Memory section. Get returns null for a missing
		// section, so with only a top-level "Memory" section the first two yield null and the
		// third is used.
		var memorySettings = aiSettings?.Memory ??
			config.GetSection("Ai:Memory").Get<MemorySettings>() ??
			config.GetSection("Memory").Get<MemorySettings>();
		// Registers only when the chosen settings have non-null Options; otherwise no closed
		// IOptions<MemoryOptions> is added here.
		if (memorySettings?.Options is var memoryOptions && memoryOptions is not null)
		{
			// Options.Create wraps one fixed instance, so later changes to configuration do not
			// reach IOptions<MemoryOptions>. As a closed registration, it is used in place of the
			// generic options pipeline.
			services.AddSingleton<IOptions<MemoryOptions>>(_ => Microsoft.Extensions.Options.Options.Create(memoryOptions));
		}

		// NpgsqlDataSource for the AI plane, keyed "AI", with the pgvector mapping.
		var aiConnectionString = AiConnectionString.Resolve(config);
		// The connection string was resolved once above and is captured here. The factory runs on
		// the first resolution with key "AI", and that one data source, with its pool, is then
		// shared for the container's lifetime. Consumers must ask for the "AI" key.
		_ = services.AddKeyedSingleton<NpgsqlDataSource>("AI", (_, _) =>
		{
			var builder = new NpgsqlDataSourceBuilder(aiConnectionString);
			// UseVector from Pgvector maps the vector type and must be applied before Build.
			_ = builder.UseVector();
			// The container created this instance through a factory, so it disposes it at
			// shutdown.
			return builder.Build();
		});

		services.AddScoped<IVectorStoreService, VectorStoreService>();
		services.AddScoped<WelveLia.Infrastructure.Ai.Services.IHybridSearchService, WelveLia.Infrastructure.Ai.Services.HybridSearchService>();
		// Reranking uses the simple implementation, one instance per scope.
		services.AddScoped<WelveLia.AI.Services.IRerankerService, WelveLia.AI.Services.SimpleRerankerService>();

		// Two unrelated interfaces share the name IEmbeddingProvider; this one is the
		// infrastructure interface.
		services.AddScoped<WelveLia.Infrastructure.Ai.Interfases.IEmbeddingProvider, TEIEmbeddingProvider>();
		// The entity-resolution interface is served by wrapping the scope's infrastructure
		// provider, so both interfaces reach the same TEIEmbeddingProvider within a scope.
		services.AddScoped<WelveLia.AI.Services.EntityResolution.IEmbeddingProvider>(sp =>
		{
			var embeddingProvider = sp.GetRequiredService<WelveLia.Infrastructure.Ai.Interfases.IEmbeddingProvider>();
			return new EmbeddingProviderAdapter(embeddingProvider);
		});

		// EntityEmbeddingCache is bound as a Scoped concrete; the IEntityEmbeddingCache
		// abstraction resolves to the same instance within a scope.
		services.AddScoped<EntityEmbeddingCache>();
		services.AddScoped<WelveLia.AI.Services.EntityResolution.IEntityEmbeddingCache>(sp =>
			sp.GetRequiredService<EntityEmbeddingCache>());
		// Same forwarding as the cache: the concrete type and IEntityResolutionService share one
		// instance per scope.
		services.AddScoped<EmbeddingEntityResolutionService>();
		services.AddScoped<IEntityResolutionService>(sp =>
			sp.GetRequiredService<EmbeddingEntityResolutionService>());

		// Document fragmentation services
		services.AddScoped<IDocumentFragmentationService, DocumentFragmentationService>();
		services.AddScoped<IDocumentProcessingService, DocumentProcessingService>();
		// Clustering and auto-map suggestion come from the AiWizard namespace, fully qualified to
		// avoid ambiguity.
		services.AddScoped<WelveLia.Services.AiWizard.IProcessClusteringService, WelveLia.Services.AiWizard.ProcessClusteringService>();
		services.AddScoped<WelveLia.Services.AiWizard.IAutoMapSuggestionService, WelveLia.Services.AiWizard.AutoMapSuggestionService>();
		services.AddScoped<ProcessBoundaryExtractionService>();
		services.AddScoped<ProcessStepExtractionService>();
		services.AddScoped<ProcessElementsExtractionService>();
		services.AddScoped<IDocumentImageExtractor, DocumentImageExtractionService>();
		services.AddScoped<DiagramMapAssembler>();
		services.AddScoped<DiagramVisionExtractionService>();

		// Context budget
		services.AddScoped<ContextBudgetManager>();

		// Hybrid pipeline (regulation parsing, verification, mapping)
		services.AddScoped<IRegulationParser, SectionBlockParser>();
		// The verifier, mapper, normalizer and pipeline are concrete scoped types with no
		// interface.
		services.AddScoped<IRVerifier>();
		services.AddScoped<IRToBpmnMapper>();
		services.AddScoped<BpmnComplianceNormalizer>();
		services.AddScoped<HybridPipelineService>();

		// Layout services
		services.AddScoped<IAutoEventNamingService, AutoEventNamingService>();
		services.AddScoped<IGatewayTypeRecommendationService, GatewayTypeRecommendationService>();
		services.AddScoped<IBoundaryEventNamingService, BoundaryEventNamingService>();
		// Scoped, so it can take the scoped layout and naming services.
		services.AddScoped<NotationLayoutStrategyFactory>();
		services.AddScoped<AutoLayoutService>();
		services.AddScoped<BpmnAutoLayoutService>(); // Legacy - use AutoLayoutService
		services.AddScoped<IBpmnReferenceLayoutService, BpmnReferenceLayoutService>();
		// Registered, like the other layout services above, as scoped.
		services.AddScoped<IAutoBpmnFromLensService, AutoBpmnFromLensService>();

		// Process Map Service - unified process map management
		services.AddScoped<IProcessMapService, ProcessMapService>();
		// The interface lives in the AI services namespace while the implementation is in
		// infrastructure.
		services.AddScoped<WelveLia.AI.Services.IMapSearchService, WelveLia.Infrastructure.Ai.Services.MapSearchService>();
		services.AddScoped<IProjectConfigService, ProjectConfigService>();
		services.AddScoped<IPropertyConfigService, PropertyConfigService>();

		// AI session user context + action authorization
		services.AddScoped<AiSessionUserContext>();
		// The user context and resolver are scoped, so the resolved user stays within one scope.
		services.AddScoped<IAiSessionUserResolver, AiSessionUserResolver>();
		services.AddScoped<IAiActionAuthorizer, AiActionAuthorizer>();
		services.AddScoped<IProcessMapLayoutService, ProcessMapLayoutService>();

		// Knowledge Base Service - hierarchical vector search and management.
		services.AddScoped<IKnowledgeBaseService, KnowledgeBaseService>();
		// Indexing runs in a hosted service, started with the host.
		services.AddHostedService<KnowledgeBaseIndexingHostedService>();

		// Corporate memory learning
		services.AddScoped<IAnalysisSnapshotService, AnalysisSnapshotService>();
		// Corporate-memory learning services, one instance per scope.
		services.AddScoped<IThresholdCalibrationService, ThresholdCalibrationService>();

		// Discovery module registrations
		services.AddScoped<IDiscoveryDataProvider, DiscoveryDataProviderAdapter>();
		// Each IDiscoveryModule line adds another entry: IEnumerable<IDiscoveryModule> returns
		// them in the order registered in this method, so moving a line changes that order.
		services.AddScoped<IDiscoveryModule, IngestionToDiscoveryModule>();
		services.AddScoped<IDiscoveryModule, ResourceIdentityResolutionModule>();
		services.AddScoped<IDiscoveryModule, NoiseFilteringModule>();
		services.AddScoped<IDiscoveryModule, ProcessMiningModule>();
		services.AddScoped<IDiscoveryModule, ConformanceCheckingModule>();
		services.AddScoped<IDiscoveryModule, ResourceMiningModule>();
		services.AddScoped<IDiscoveryModule, PerformanceMiningModule>();
		services.AddScoped<IDiscoveryModule, ValueAnalysisModule>();
		services.AddScoped<IDiscoveryModule, KpiEvaluationModule>();
		// A singleton analyzer, usable by the scoped module registered after it.
		services.AddSingleton<CaseCompletenessAnalyzer>();
		services.AddScoped<IDiscoveryModule, CompletenessAnalysisModule>();

		// Both ML components are singletons shared by the scoped modules below.
		services.AddSingleton<IMlRiskPredictor, MlRiskPredictor>();
		services.AddSingleton<IMlBreachClassifier, MlBreachClassifier>();
		services.AddScoped<IDiscoveryModule, CaseRiskModule>();
		services.AddScoped<IDiscoveryModule, ForwardForecastModule>();
		services.AddScoped<IDiscoveryModule, RecommendationModule>();
		services.AddScoped<IDiscoveryModule, RootCauseAnalysisModule>();
		services.AddScoped<IDiscoveryModule, EntityResolutionModule>();
		services.AddScoped<IDiscoveryModule, DriftDetectionModule>();
		// Another discovery module entry; its place in the enumerable is fixed by this line.
		services.AddScoped<IDiscoveryModule, PigWriteModule>();
		services.AddScoped<IDiscoveryModule, AnomalyDetectionModule>();
		// Directive stage. IActionEngine registers before DirectiveEvaluationModule.
		services.AddScoped<IActionEngine, LogActionEngine>();
		// This module is scoped, like the action engine registered before it.
		services.AddScoped<IDiscoveryModule, DirectiveEvaluationModule>();
		// Two evaluators: an enumerable yields structured then semantic, and a single
		// IDirectiveEvaluator resolves to SemanticDirectiveEvaluator, the last one added.
		services.AddScoped<IDirectiveEvaluator, StructuredDirectiveEvaluator>();
		services.AddScoped<IDirectiveEvaluator, SemanticDirectiveEvaluator>();
		services.AddScoped<IDirectiveCompiler, DirectiveCompiler>();
		// Registered, like the directive compiler, as scoped.
		services.AddScoped<IGraphIntentCompiler, GraphIntentCompiler>();

		// Insight stage.
		services.AddScoped<IFindingLifecycleService, FindingLifecycleService>();
		// Both lifecycle and suppression services are scoped, like the InsightModule.
		services.AddScoped<IInsightSuppressionService, InsightSuppressionService>();
		// The insight module follows the directive stage in the enumeration order.
		services.AddScoped<IDiscoveryModule, InsightModule>();

		// Another discovery module, enumerated after InsightModule.
		services.AddScoped<IDiscoveryModule, AutonomousRcaModule>();

		// Enumerated after AutonomousRcaModule.
		services.AddScoped<IDiscoveryModule, AutonomousObservabilityModule>();

		// Action executors and dispatcher
		services.AddScoped<IActionExecutor, CreateDirectiveExecutor>();
		// The executors and the dispatcher are all scoped.
		services.AddScoped<IActionExecutor, AdjustSlaExecutor>();
		// An enumerable of IActionExecutor is built when the dispatcher is resolved, so it yields
		// all three executors, including SendNotificationExecutor added below.
		services.AddScoped<IActionDispatcher, ActionDispatcher>();

		// Outbound channel wire
		services.AddScoped<IChannelTransport, WebhookTransport>();
		// The third IActionExecutor; an enumerable lists it after the SLA executor.
		services.AddScoped<IActionExecutor, SendNotificationExecutor>();

		// Outbound channel client with a 10s timeout.
		_ = HttpClientFactoryServiceCollectionExtensions.AddHttpClient(services, "WebhookTransport", client =>
		{
			// Requests on this named client that take longer than 10 seconds are cancelled and
			// throw TaskCanceledException.
			client.Timeout = TimeSpan.FromSeconds(10);
		});

		// The implementation module is the last module added before the OCEL ones below.
		services.AddScoped<IDiscoveryModule, ImplementationModule>();

		// Graph Analysis Service - unified service for all graph analysis operations
		services.AddScoped<GraphAnalysisService>();

		// Process Metric Service - Comprehensive SLA/Metric Framework
		services.AddScoped<IProcessMetricService>(sp =>
		{
			// ClickHouse connection is optional; without it no provider is passed.
			var clickhouseConnection = config.GetValue<string?>("TaskMiningSettings:ClickhouseConnection");
			// GetValue yields null when the key is missing, so a missing or empty value passes no
			// provider. Otherwise each call opens a new ClickHouseConnection from the captured
			// string. The value is read every time a scope builds this service.
			Func<ClickHouseConnection>? clickhouseProvider = string.IsNullOrEmpty(clickhouseConnection)
				? null
				: () => new ClickHouseConnection(clickhouseConnection);
			// Built by hand, so any change to the ProcessMetricService constructor must be
			// mirrored in this call.
			return new ProcessMetricService(
				sp.GetRequiredService<IOcelEventStore>(),
				sp.GetRequiredService<IMemoryCache>(),
				sp.GetRequiredService<ILogger<ProcessMetricService>>(),
				clickhouseProvider,
				sp.GetRequiredService<GraphAnalysisService>());
		});

		// The materializer and rebuild service are scoped, like the OCEL modules that follow.
		services.AddScoped<IOcelMaterializer, OcelMaterializer>();
		services.AddScoped<IOcelRebuildService, OcelRebuildService>();
		// The OCEL and object-centric modules come last in the module enumeration.
		services.AddScoped<IDiscoveryModule, OcelMaterializationModule>();
		services.AddScoped<IDiscoveryModule, OcpmDiscoveryModule>();
		services.AddScoped<IDiscoveryModule, ObjectLifecycleModule>();

		// Intelligence Tools
		services.AddScoped<OcpmTools>();
		// Like every intelligence tool here, this one is concrete and scoped.
		services.AddScoped<OcdmConfigurationTool>();
		services.AddScoped<EventLogAttachmentTool>();
		services.AddScoped<ChainAnalysisTool>();
		services.AddScoped<CaseAnalysisTool>();
		services.AddScoped<GraphIntentTool>();
		services.AddScoped<SlaTargetTool>();
		// The last of the concrete scoped intelligence tools.
		services.AddScoped<ProcessMetricsTool>();

		// Metric comparison + analytical map search.
		services.AddScoped<IMetricComparisonService, MetricComparisonService>();
		// Both tools are scoped, like the comparison service.
		services.AddScoped<PeriodComparisonTool>();
		services.AddScoped<AnalyticalMapSearchTool>();

		// Comparison, Monitoring and KB (registered in own extension method)
		services.AddProcessComparison();

		// BI warehouse exports
		_ = services.Configure<BiExportOptions>(config.GetSection("BiExport"));
		// The publisher, sources and export service are concrete scoped types; scheduling goes
		// through Hangfire.
		services.AddScoped<BiExportTablePublisher>();
		services.AddScoped<WelveLia.AI.Services.BiExports.BiExportSources>();
		services.AddScoped<BiExportService>();
		// Scheduling BI exports goes through Hangfire, per scope.
		services.AddScoped<IBiExportJobScheduler, HangfireBiExportJobScheduler>();

		// Pipeline recovery
		services.AddHostedService<PipelineRecoveryHostedService>();

		// Ingestion background worker
		services.AddHostedService<EventLogIngestionWorker>();

		// Hosted services start in the order they are added, so among those added here this one
		// starts after the ingestion worker and before the operator health check.
		services.AddHostedService<WelveLia.Infrastructure.Ai.Services.DiscoveryBackgroundService>();
		// Added last, so it starts last of the hosted services added in this method.
		services.AddHostedService<OperatorHealthCheckService>();

		// Returns the same collection, so calls can be chained.
		return services;
	}
}
