using System.Linq.Expressions;
using WelveLia.AI.Models;
using WelveLia.AI.Models.Audit;
using WelveLia.AI.Models.CorporateMemoryLearning;
using WelveLia.AI.Models.Discovery;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Models.Memory;
using WelveLia.AI.Models.Narration;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Models.Operator;
using WelveLia.AI.Models.TokenTracking;
using WelveLia.AI.Persistence.Configuration;
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.Common.Extensions;

namespace WelveLia.AI.Persistence;

/// <summary>
/// Base DbContext for the AI system.
///
/// Uses the same PostgreSQL database but operates on a dedicated "ai" schema,
/// completely isolated from the main WelveLia "public" schema.
///
/// This context manages:
///   - AI.DocFragment        — raw documentation slices
///   - AI.HybridRow          — pre-computed search rows (FTS + embeddings)
///   - AI.FragmentNodeMap    — remediation bridge fragment ↔ Pig graph
///   - AI.ClientContext       — per-client memory (glossary, style, schema)
///   - AI.PigProcessMap      — Pig graph: process definitions
///   - AI.PigProcessStep     — Pig graph: process activities (TO‑BE & AS‑IS)
///   - AI.PigBusinessRule    — Pig graph: business rules
///   - AI.PigSLADefinition   — Pig graph: SLA definitions
///   - AI.PigCase            — Pig graph: process instances
///   - AI.PigProcessVariant  — Pig graph: variant paths
///   - AI.PigActor           — Pig graph: people and roles
///   - AI.PigSystemEntity    — Pig graph: systems and applications
///   - AI.PigDriftReport     — Pig graph: TO‑BE vs AS‑IS drift
///   - AI.PigAnomaly         — Pig graph: detected anomalies
///   - AI.PigDirective       — Pig graph: automation proposals
///   - AI.PigInsight         — Pig graph: synthesized insights
///   - AI.PigActionRequest   — Pig graph: action execution requests
/// </summary>
public class AiDbContext : DbContext
{
    /// <summary>
    /// The options are typed to this context, so the Npgsql provider and connection come only from
    /// the dependency-injection registration. No OnConfiguring override exists to fall back on.
    /// </summary>
    public AiDbContext(DbContextOptions<AiDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// Override SaveChanges to automatically manage concurrency version fields
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // This runs before base.SaveChanges so that any version values it sets on tracked entries
        // are written in this same save. Called afterwards, they would wait for the next save. In
        // EF Core the parameterless SaveChanges() routes through this overload, so every
        // synchronous save passes here.
        ChangeTracker.ApplyConcurrencyVersions();
        // EF Core returns the number of state entries written. When acceptAllChangesOnSuccess is
        // false, the caller must call AcceptAllChanges itself after a successful save, or the same
        // changes are sent again on the next save.
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    /// <summary>
    /// Override SaveChangesAsync to automatically manage concurrency version fields
    /// </summary>
    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess,
        CancellationToken cancellationToken = default)
    {
        // This follows the same ordering as the synchronous path. In EF Core,
        // SaveChangesAsync(CancellationToken) routes through this overload, so async saves get the
        // same version handling. The call runs synchronously and is not given the token, so
        // cancellation only reaches the database round trip.
        ChangeTracker.ApplyConcurrencyVersions();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    // ======================================================================
    // Documentation Ingestion
    // ======================================================================

    /// <summary>Indexed documentation metadata — raw pieces of indexed material</summary>
    public DbSet<DocFragment> DocFragments { get; set; } = null!;

    /// <summary>Remediation — maps documentation fragments to diagnostic graph nodes</summary>
    public DbSet<FragmentNodeMap> FragmentNodeMaps { get; set; } = null!;

    // ======================================================================
    // Knowledge Base (AI.HybridRow)
    // ======================================================================

    /// <summary>Pre-computed search rows — combined FTS and vector chunks</summary>
    public DbSet<HybridRow> HybridRows { get; set; } = null!;

    /// <summary>
    /// Vector search index — per-entity embeddings for knowledge base lookup.
    /// Stores titles, keywords, and definitions for search.
    /// </summary>
    public DbSet<EntityEmbedding> EntityEmbeddings { get; set; } = null!;

    /// <summary>
    /// Personal memory — long-term, cross-session user facts and preferences
    /// persisted across all conversations.
    /// </summary>
    public DbSet<PersonalMemoryEntry> PersonalMemories { get; set; } = null!;

    // ======================================================================
    // Memory Entities
    // ======================================================================

    /// <summary>Client memory — per-client glossary scope, style preferences, schema context</summary>
    public DbSet<ClientContext> ClientContexts { get; set; } = null!;

    // ======================================================================
    // Pig CP4 Entities — Graph Nodes
    // ======================================================================

    /// <summary>Graph nodes — process definition nodes with metrics</summary>
    public DbSet<PigProcessMap> PigProcessMaps { get; set; } = null!;

    /// <summary>Graph nodes — process activity nodes with AS-IS and TO-BE fields</summary>
    public DbSet<PigProcessStep> PigProcessSteps { get; set; } = null!;

    /// <summary>Graph nodes — business rule nodes</summary>
    public DbSet<PigBusinessRule> PigBusinessRules { get; set; } = null!;

    /// <summary>Graph nodes — SLA definition nodes</summary>
    public DbSet<PigSLADefinition> PigSLADefinitions { get; set; } = null!;

    /// <summary>Graph nodes — process case nodes</summary>
    public DbSet<PigCase> PigCases { get; set; } = null!;

    /// <summary>Graph nodes — process variant nodes</summary>
    public DbSet<PigProcessVariant> PigProcessVariants { get; set; } = null!;

    /// <summary>Graph nodes — actor/role nodes</summary>
    public DbSet<PigActor> PigActors { get; set; } = null!;

    /// <summary>Graph nodes — system/application nodes</summary>
    public DbSet<PigSystemEntity> PigSystems { get; set; } = null!;

    /// <summary>Graph nodes — drift detection reports</summary>
    public DbSet<PigDriftReport> PigDriftReports { get; set; } = null!;

    /// <summary>Graph nodes — anomaly findings</summary>
    public DbSet<PigAnomaly> PigAnomalies { get; set; } = null!;

    /// <summary>Graph nodes — automation directives</summary>
    public DbSet<PigDirective> PigDirectives { get; set; } = null!;

    /// <summary>Graph nodes — directive execution history</summary>
    public DbSet<PigDirectiveExecution> PigDirectiveExecutions { get; set; } = null!;

    /// <summary>Graph nodes — synthesized insight nodes with priority, dedup, and lifecycle</summary>
    public DbSet<PigInsight> PigInsights { get; set; } = null!;

    /// <summary>Graph nodes — insight snapshot artifacts linked to one or more insights</summary>
    public DbSet<PigInsightSnapshot> PigInsightSnapshots { get; set; } = null!;

    /// <summary>Rules applied at schema-computation time to bury known false positives</summary>
    public DbSet<InsightSuppressionRule> InsightSuppressionRules { get; set; } = null!;

    /// <summary>Graph nodes — user-requested compliance actions (patch, retrain, regenerate, suppress)</summary>
    public DbSet<PigActionRequest> PigActionRequests { get; set; } = null!;

    /// <summary>Outbound webhook targets</summary>
    public DbSet<NotificationChannel> NotificationChannels { get; set; } = null!;

    // ======================================================================
    // Operator Connector
    // ======================================================================

    /// <summary>Connector registration store for Automation Anywhere connections</summary>
    public DbSet<OperatorConnection> OperatorConnections { get; set; } = null!;

    // ======================================================================
    // Corporate Memory — Learning & Calibration
    // ======================================================================

    /// <summary>Append-only baseline snapshots for process intelligence tables</summary>
    public DbSet<AnalysisSnapshot> AnalysisSnapshots { get; set; } = null!;

    /// <summary>Auto-calibrated per-client detection thresholds</summary>
    public DbSet<CalibratedThreshold> CalibratedThresholds { get; set; } = null!;

    /// <summary>Stakeholder feedback on insights and directives</summary>
    public DbSet<InsightFeedback> InsightFeedbacks { get; set; } = null!;

    /// <summary>Action outcome tracking for effectiveness measurement</summary>
    public DbSet<ActionOutcome> ActionOutcomes { get; set; } = null!;

    // ======================================================================
    // Token Tracking — AI usage metering and cost control
    // ======================================================================

    /// <summary>Per-conversation AI token usage records (ai.AiTokenUsage)</summary>
    public DbSet<AiTokenUsage> TokenUsages { get; set; } = null!;

    /// <summary>Configurable AI token budgets (ai.AiTokenBudget)</summary>
    public DbSet<AiTokenBudget> TokenBudgets { get; set; } = null!;

    // ======================================================================
    // Discovery Pipeline Runs — durable orchestrator state
    // ======================================================================

    /// <summary>
    /// Persistent record of each LLM pipeline run initiated by the platform —
    /// senior discovery, regeneration, pruning, narration.  Backed by
    /// <c>ai.DiscoveryPipelineRun</c> table.  See
    /// <see cref="DiscoveryPipelineRun"/> for the durable-state model.
    /// </summary>
    public DbSet<DiscoveryPipelineRun> DiscoveryPipelineRuns { get; set; } = null!;

    // ======================================================================
    // Operator — Agent session persistence + Ingestion + Insights
    // ======================================================================

    /// <summary>Ingestion jobs — one per ERP connector pull (ai.IngestionJob)</summary>
    public DbSet<Persistence.Entities.IngestionJob> IngestionJobs { get; set; } = null!;

    /// <summary>Ingestion events — immutable per-entity change log (ai.IngestionEvent)</summary>
    public DbSet<Persistence.Entities.IngestionEvent> IngestionEvents { get; set; } = null!;

    /// <summary>Chat document attachments (ai.ChatAttachment) — text/tables/images</summary>
    public DbSet<Persistence.Entities.ChatAttachment> ChatAttachments { get; set; } = null!;

    /// <summary>Watched tasks — multi-step operation tracking (ai.WatchedTask)</summary>
    public DbSet<Persistence.Entities.WatchedTask> WatchedTasks { get; set; } = null!;

    /// <summary>Employee → external system identities (ai.EmployeeExternalIdentity)</summary>
    public DbSet<Persistence.Entities.EmployeeExternalIdentity> EmployeeExternalIdentities { get; set; } = null!;

    /// <summary>Identity bridge: Evvivio user → logged EmployeeId (ai.EvvivioUserEmployeeLink)</summary>
    public DbSet<Persistence.Entities.EvvivioUserEmployeeLink> EvvivioUserEmployeeLinks { get; set; } = null!;

    /// <summary>Operator identity resolution report (ai.UnmappedResource)</summary>
    public DbSet<Persistence.Entities.UnmappedResource> UnmappedResources { get; set; } = null!;

    /// <summary>Client-customisable OCEL object types (ai.ObjectTypeDefinition)</summary>
    public DbSet<ObjectTypeDefinition> ObjectTypeDefinitions { get; set; } = null!;

    // ======================================================================
    // Business Process catalog — rich process cards + event-type registry
    // ======================================================================

    /// <summary>
    /// Business Process — a business definition above pm.activities + TO-BE.
    /// One card per real-world process with goals, KPIs, client context,
    /// ownership, ops playbook and registry preset. ADDITIVE: does not alter
    /// ERP data or existing insight payloads.
    /// </summary>
    public DbSet<Persistence.Entities.BusinessProcess> BusinessProcesses { get; set; } = null!;

    /// <summary>
    /// Registry of business event types (Create/Submit/Approve/…) — powers
    /// auto-mapping of raw ERP activity names and the PT-BR narration rendering.
    /// </summary>
    public DbSet<Persistence.Entities.BusinessProcessEventType> BusinessProcessEventTypes { get; set; } = null!;

    /// <summary>
    /// Central observability ledger — every AI call, API exchange, token use and
    /// agent decision for each process. Foundations table that later enables
    /// closed-loop learning and external observability integration.
    /// </summary>
    public DbSet<Persistence.Entities.BusinessProcessObservabilityLog> BusinessProcessObservabilityLogs { get; set; } = null!;

    /// <summary>Governed targets for "bem executado" adherence per process card.</summary>
    public DbSet<Persistence.Entities.BusinessProcessKpiTarget> BusinessProcessKpiTargets { get; set; } = null!;

    /// <summary>
    /// Optimization + robotic-automation recommendations, pre-populated by the
    /// SeedData importer, evolved online by the platform.
    /// </summary>
    public DbSet<Persistence.Entities.ProcessRecommendation> ProcessRecommendations { get; set; } = null!;

    /// <summary>Pluggable BI/AI export targets + schedules.</summary>
    public DbSet<Persistence.Entities.BiExport> BiExports { get; set; } = null!;

    // ======================================================================
    // Operator — Persistent agent session storage (AgentSession table)
    // ======================================================================

    /// <summary>
    /// Durable agent conversation state — replaces the InMemory AgentSession store
    /// and survives API restarts. Backed by the ai.AgentSession table.
    /// </summary>
    public DbSet<Persistence.Entities.AgentSessionRecord> AgentSessions { get; set; } = null!;

    /// <summary>agent_run_audit — one row per agent tool execution (disk-backed, capped at 100)</summary>
    public DbSet<Persistence.Entities.AgentRunAuditEntry> AgentRunAuditEntries { get; set; } = null!;

    // ======================================================================
    // Operator — Cross-mapping comparison (Terraform Plan pattern)
    // ======================================================================

    /// <summary>Point-in-time process comparison snapshots</summary>
    public DbSet<Persistence.Entities.ComparisonSnapshot> ComparisonSnapshots { get; set; } = null!;

    /// <summary>Process snapshots used by the comparison analysis</summary>
    public DbSet<Persistence.Entities.ProcessSnapshot> ProcessSnapshots { get; set; } = null!;

    /// <summary>
    /// Shared context per comparison — owns the canonical set, forward/backward/symmetric score, slices.
    /// </summary>
    public DbSet<Persistence.Entities.ComparisonContext> ComparisonContexts { get; set; } = null!;

    /// <summary>Comparison rule definitions — threshold checks on orphan ratios and gaps</summary>
    public DbSet<Persistence.Entities.ComparisonRule> ComparisonRules { get; set; } = null!;

    /// <summary>
    /// Append-only alert ledger from comparison rule evaluation (Alert Queue
    /// pattern). Stays standalone — the ConformanceCheckResult subsumes
    /// only the richer per-rule-set evaluation, not the historical alert stream.
    /// </summary>
    public DbSet<Persistence.Entities.ComparisonRuleAlert> ComparisonRuleAlerts { get; set; } = null!;

    /// <summary>Canonical activity names extracted from process step names</summary>
    public DbSet<Persistence.Entities.CanonicalActivity> CanonicalActivities { get; set; } = null!;

    /// <summary>
    /// Per-(ProcessStep × Activity) participation math, class memberships, evidence
    /// quotes, and split direction. Stores the bulk of the overlap-process fragment
    /// data that previously lived in ComparisonSnapshot.ResultJson.
    /// </summary>
    public DbSet<Persistence.Entities.ActivityMapping> ActivityMappings { get; set; } = null!;

    /// <summary>
    /// Append-only snapshots of every <see cref="WelveLia.AI.Persistence.Entities.ConformanceCheckResult"/>.
    /// First-class subject of the comparison dashboard — the Timeline tab plots
    /// these snapshots over the createdAt axis.
    /// </summary>
    public DbSet<Persistence.Entities.ConformanceCheckResult> ConformanceCheckResults { get; set; } = null!;

    /// <summary>
    /// Per-snapshot above-the-line analysis produced by the AI Core Layer
    /// pipeline. One row per <c>(analysisSnapshotId, algorithmKey)</c> holding
    /// summary, synthesis, headlines, narration, or arbitrary AI output. Source
    /// rows for the headline carousel + Story strip in the comparison
    /// dashboard.
    /// </summary>
    public DbSet<Models.Narration.NarrationHeadline> NarrationHeadlines => Set<Models.Narration.NarrationHeadline>();

    // ======================================================================
    // Model configuration
    // ======================================================================

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // This is called first so that everything configured below takes precedence over whatever
        // the base implementation registers.
        base.OnModelCreating(modelBuilder);

        // CRITICAL: All AI entities live under the "ai" schema,
        // isolating them from the main WelveLia "public" schema.
        modelBuilder.HasDefaultSchema("ai");

        // ======================================================================
        // Postgres Extensions
        // ======================================================================

        // Enable extensions used by AI documentation search
        // unaccent: accent-insensitive FTS (Portuguese/European text)
        modelBuilder.HasPostgresExtension("unaccent");

        // pg_trgm: trigram similarity for fuzzy node matching (Remediation)
        modelBuilder.HasPostgresExtension("pg_trgm");

        // vector: native pgvector HNSW index for ai.HybridRow.Embedding
        // — replaces the prior in-memory linear scan bottleneck.
        modelBuilder.HasPostgresExtension("vector");

        // ======================================================================
        // Apply Entity Configurations
        // ======================================================================

        modelBuilder.ApplyConfiguration(new Configuration.DocFragmentConfiguration());
        // The embedding column configured here depends on the vector extension declared above.
        // Because extensions are model annotations, migrations emit CREATE EXTENSION before
        // creating the tables that use them.
        modelBuilder.ApplyConfiguration(new Configuration.HybridRowConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.FragmentNodeMapConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.EntityEmbeddingConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.PersonalMemoryConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.ClientContextConfiguration());

        // Pig CP4 entity configurations
        modelBuilder.ApplyConfiguration(new Configuration.PigProcessMapConfiguration());
        // Each entity type should be configured by one class. If two configurations touch the same
        // property, the one applied later wins.
        modelBuilder.ApplyConfiguration(new Configuration.PigProcessStepConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.PigBusinessRuleConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.PigSLADefinitionConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.PigCaseConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.PigProcessVariantConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.PigActorConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.PigSystemEntityConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.PigDriftReportConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.PigAnomalyConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.PigDirectiveConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.PigDirectiveExecutionConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.PigInsightConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.PigInsightSnapshotConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.InsightSuppressionRuleConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.PigActionRequestConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.NotificationChannelConfiguration());

        // Operator Connector
        modelBuilder.ApplyConfiguration(new Configuration.OperatorConnectionConfiguration());

        // Corporate Memory — Learning & Calibration
        modelBuilder.ApplyConfiguration(new Configuration.AnalysisSnapshotConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.CalibratedThresholdConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.InsightFeedbackConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.ActionOutcomeConfiguration());

        // Token Tracking
        modelBuilder.ApplyConfiguration(new Configuration.AiTokenUsageConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.AiTokenBudgetConfiguration());

        // Discovery Pipeline Runs (durable orchestrator state)
        modelBuilder.ApplyConfiguration(new Configuration.DiscoveryPipelineRunConfiguration());

        // Operator — Ingestion pipeline + agent session persistence
        modelBuilder.ApplyConfiguration(new Configuration.IngestionJobConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.IngestionEventConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.ChatAttachmentConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.WatchedTaskConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.EmployeeExternalIdentityConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.EvvivioUserEmployeeLinkConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.UnmappedResourceConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.ObjectTypeDefinitionConfiguration());

        // Operator — Process comparison analysis (overlap classes, health KPIs)
        modelBuilder.ApplyConfiguration(new Persistence.Configuration.ProcessSnapshotConfiguration());
        // Inside this namespace, Persistence.Configuration and Configuration name the same
        // namespace, so the longer prefix changes nothing about which class is used.
        modelBuilder.ApplyConfiguration(new Persistence.Configuration.CanonicalActivityConfiguration());
        modelBuilder.ApplyConfiguration(new Persistence.Configuration.ActivityMappingConfiguration());
        modelBuilder.ApplyConfiguration(new Persistence.Configuration.ComparisonContextConfiguration());
        modelBuilder.ApplyConfiguration(new Persistence.Configuration.ComparisonSnapshotConfiguration());
        modelBuilder.ApplyConfiguration(new Persistence.Configuration.ConformanceCheckResultConfiguration());

        // Operator — Comparison rule definitions
        modelBuilder.ApplyConfiguration(new Persistence.Configuration.ComparisonRuleConfiguration());
        modelBuilder.ApplyConfiguration(new Persistence.Configuration.ComparisonRuleAlertConfiguration());

        // Above-the-line narration — durable source for the headline carousel
        modelBuilder.ApplyConfiguration(new Configuration.NarrationHeadlineConfiguration());

        // Business Process observability ledger
        modelBuilder.ApplyConfiguration(new Configuration.BusinessProcessObservabilityLogConfiguration());

        // Agent Run Audit Trail
        modelBuilder.ApplyConfiguration(new Configuration.AgentSessionRecordConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.AgentRunAuditEntryConfiguration());
        // Business Process catalog
        modelBuilder.ApplyConfiguration(new Configuration.BusinessProcessConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.BusinessProcessEventTypeConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.BusinessProcessKpiTargetConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.ProcessRecommendationConfiguration());
        modelBuilder.ApplyConfiguration(new Configuration.BiExportConfiguration());

        // ======================================================================
        // Audit Conventions — auto-set timestamps via SQL defaults, query filters
        // ======================================================================
        ApplyAuditConventions(modelBuilder);
    }

    /// <summary>
    /// Wires up database-level defaults for audit columns and soft-delete query filters.
    /// Entities implementing IHasCreatedAt get a CreatedAt default of now().
    /// Entities implementing IHasUpdatedAt get an UpdatedAt default of now().
    /// Entities implementing ISoftDeletable get a global query filter on ArchivedAt.
    /// </summary>
    private static void ApplyAuditConventions(ModelBuilder modelBuilder)
    {
        // This loop runs after every ApplyConfiguration call. It therefore sees entity types that
        // configurations added, and its defaults win over any default a configuration set on
        // CreatedAt or UpdatedAt. Moving it above the configurations would reverse that
        // precedence.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            // The properties below are looked up by name on this CLR type, so CreatedAt, UpdatedAt
            // and ArchivedAt must exist under exactly those names. IsAssignableFrom also matches
            // types that inherit an interface from a base class, so derived types go through the
            // same branches.
            var clrType = entityType.ClrType;

            // --- Database-level default for CreatedAt = now() ---
            if (typeof(IHasCreatedAt).IsAssignableFrom(clrType))
            {
                // With a SQL default, EF leaves CreatedAt out of the INSERT while the property
                // still holds its CLR default, then reads the generated value back. A value set in
                // code is sent unchanged. In Postgres, now() is the transaction start time, so
                // rows inserted in one transaction share one timestamp.
                modelBuilder.Entity(clrType)
                    .Property("CreatedAt")
                    .HasDefaultValueSql("now()");
            }

            // --- Database-level default for UpdatedAt = now() ---
            if (typeof(IHasUpdatedAt).IsAssignableFrom(clrType))
            {
                // A column default fills only on INSERT, so nothing here refreshes UpdatedAt when
                // a row is later modified. After an update it keeps whatever value the code leaves
                // in it.
                modelBuilder.Entity(clrType)
                    .Property("UpdatedAt")
                    .HasDefaultValueSql("now()");
            }

            // --- Global query filter to hide soft-deleted records ---
            if (typeof(ISoftDeletable).IsAssignableFrom(clrType))
            {
                // Builds e => e.ArchivedAt == null for the concrete entity type. Expression.Equal
                // needs both sides to have the same type, so every soft-deletable entity must
                // declare ArchivedAt as DateTime?. A DateTimeOffset? or non-nullable property
                // makes model building throw the first time the context builds its model. The
                // typed null constant becomes an IS NULL test in SQL.
                var parameter = Expression.Parameter(clrType, "e");
                var lambda = Expression.Lambda(
                    Expression.Equal(
                        Expression.Property(parameter, nameof(ISoftDeletable.ArchivedAt)),
                        Expression.Constant(null, typeof(DateTime?))),
                    parameter);

                // HasQueryFilter replaces any unnamed filter that a configuration class already
                // set on this entity, so such a filter on a soft-deletable type does not survive
                // this step. Archived rows stay hidden from every LINQ query, including Include
                // and navigation loads, unless a query calls IgnoreQueryFilters.
                modelBuilder.Entity(clrType).HasQueryFilter(lambda);
            }
        }
    }
}
