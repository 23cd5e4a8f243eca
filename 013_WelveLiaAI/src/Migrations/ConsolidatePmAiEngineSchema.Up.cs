using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using NpgsqlTypes;
using System.Text.Json;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Pgvector;
using WelveLia.AI.Models.CorporateMemoryLearning;
using WelveLia.AI.Persistence;

#nullable disable

namespace WelveLia.AI.Migrations;

/// <summary>
/// Creates the process-intelligence tables of the "ai" schema that Down drops, as they stood before
/// the later migrations added their columns, and turns DocFragments.Meta into jsonb.
/// </summary>
[DbContext(typeof(AiDbContext))]
[Migration("20260601000000_ConsolidatePmAiEngineSchema")]
public partial class ConsolidatePmAiEngineSchema : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "ActionOutcomes",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                ProcessName = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                Recommendation = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: false),
                RecommendationType = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                SourceInsightId = table.Column<Guid>(type: "uuid", nullable: true),
                SourceDirectiveId = table.Column<Guid>(type: "uuid", nullable: true),
                ActionTaken = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                ActionDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                MeasuredResult = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                MetricBefore = table.Column<double>(type: "double precision", nullable: true),
                MetricAfter = table.Column<double>(type: "double precision", nullable: true),
                MetricName = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                AiEstimatedRoi = table.Column<decimal>(type: "numeric", nullable: true),
                UserConfirmedRoi = table.Column<decimal>(type: "numeric", nullable: true),
                Status = table.Column<string>(type: "text", nullable: false),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                CompletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ActionOutcomes", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "AgentSessions",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                AgentId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                BusinessProcessId = table.Column<Guid>(type: "uuid", nullable: false),
                ActorUserId = table.Column<Guid>(type: "uuid", nullable: false),
                EntryPoint = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                ParentSessionId = table.Column<Guid>(type: "uuid", nullable: true),
                Depth = table.Column<int>(type: "integer", nullable: false),
                IdempotencyToken = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                Status = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                SessionJson = table.Column<string>(type: "jsonb", nullable: true),
                FinalText = table.Column<string>(type: "text", nullable: true),
                Error = table.Column<string>(type: "text", nullable: true),
                StartedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                CompletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                DurationMs = table.Column<long>(type: "bigint", nullable: true),
                LlmInputTokens = table.Column<int>(type: "integer", nullable: false),
                LlmOutputTokens = table.Column<int>(type: "integer", nullable: false),
                LlmCacheReadTokens = table.Column<int>(type: "integer", nullable: false),
                LlmCacheWriteTokens = table.Column<int>(type: "integer", nullable: false),
                IterationsCount = table.Column<int>(type: "integer", nullable: false),
                ToolCallsCount = table.Column<int>(type: "integer", nullable: false),
                ModelId = table.Column<string>(type: "text", nullable: true),
                ModelProvider = table.Column<string>(type: "text", nullable: true),
                ModelVersion = table.Column<string>(type: "text", nullable: true),
                InstructionsHash = table.Column<string>(type: "text", nullable: true),
                ConfidenceScore = table.Column<double>(type: "double precision", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_AgentSessions", x => x.Id);
                table.ForeignKey(
                    name: "FK_AgentSessions_AgentSessions_ParentSessionId",
                    column: x => x.ParentSessionId,
                    principalSchema: "ai",
                    principalTable: "AgentSessions",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateTable(
            name: "AiTokenBudget",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false, defaultValueSql: "gen_random_uuid()"),
                Scope = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                ScopeId = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                MonthlyLimitTokens = table.Column<long>(type: "bigint", nullable: false),
                AlertThresholdPercent = table.Column<int>(type: "integer", nullable: false),
                IsHardLimit = table.Column<bool>(type: "boolean", nullable: false),
                IsActive = table.Column<bool>(type: "boolean", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_AiTokenBudget", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "AiTokenUsage",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false, defaultValueSql: "gen_random_uuid()"),
                OperationType = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                UserId = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                SessionId = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                Provider = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                ModelId = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                InputTokens = table.Column<int>(type: "integer", nullable: false),
                OutputTokens = table.Column<int>(type: "integer", nullable: false),
                TotalTokens = table.Column<int>(type: "integer", nullable: false),
                ExecutionTimeMs = table.Column<long>(type: "bigint", nullable: false),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_AiTokenUsage", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "AnalysisSnapshots",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                ProcessName = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                DataPeriodFrom = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                DataPeriodTo = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                AnalyzedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                DataSourceType = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                ActivitySetHash = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                TotalCases = table.Column<int>(type: "integer", nullable: true),
                TotalVariants = table.Column<int>(type: "integer", nullable: true),
                ConformanceFitness = table.Column<double>(type: "double precision", nullable: true),
                MedianCycleTime = table.Column<TimeSpan>(type: "interval", nullable: true),
                P95CycleTime = table.Column<TimeSpan>(type: "interval", nullable: true),
                DriftDistance = table.Column<double>(type: "double precision", nullable: true),
                PigGraphVersionId = table.Column<Guid>(type: "uuid", nullable: true),
                Bottlenecks = table.Column<List<SnapshotBottleneck>>(type: "jsonb", nullable: false),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_AnalysisSnapshots", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "BusinessProcesses",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                Description = table.Column<string>(type: "character varying(1024)", maxLength: 1024, nullable: true),
                OwnerUserId = table.Column<Guid>(type: "uuid", nullable: false),
                IntentMapId = table.Column<Guid>(type: "uuid", nullable: true),
                DefaultWindowDays = table.Column<int>(type: "integer", nullable: false),
                ArchivedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                Observability = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false, defaultValue: "Reactive"),
                ObservabilityResumeAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                PreviousObservability = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                ObservabilityReason = table.Column<string>(type: "character varying(1024)", maxLength: 1024, nullable: true),
                ReferencePeriodName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                ReferencePeriodFromUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                ReferencePeriodToUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                ReferencePeriodSetByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                ReferencePeriodSetAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                MapVersionPolicy = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_BusinessProcesses", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "BusinessProcessObservabilityLogs",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                BusinessProcessId = table.Column<Guid>(type: "uuid", nullable: false),
                ActorUserId = table.Column<Guid>(type: "uuid", nullable: false),
                FromMode = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                ToMode = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                Source = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                AutoResumeAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                Reason = table.Column<string>(type: "character varying(1024)", maxLength: 1024, nullable: true),
                ChangedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_BusinessProcessObservabilityLogs", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "CalibratedThresholds",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                ProcessName = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: true),
                MetricName = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                MedianValue = table.Column<double>(type: "double precision", nullable: false),
                P25Value = table.Column<double>(type: "double precision", nullable: false),
                P75Value = table.Column<double>(type: "double precision", nullable: false),
                WarningBound = table.Column<double>(type: "double precision", nullable: false),
                CriticalBound = table.Column<double>(type: "double precision", nullable: false),
                Direction = table.Column<string>(type: "text", nullable: false),
                DataPoints = table.Column<int>(type: "integer", nullable: false),
                WindowSize = table.Column<int>(type: "integer", nullable: false),
                Confidence = table.Column<string>(type: "text", nullable: false),
                UserOverrideJson = table.Column<string>(type: "jsonb", nullable: true),
                CalibratedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_CalibratedThresholds", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "CanonicalActivities",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                BusinessProcessId = table.Column<Guid>(type: "uuid", nullable: false),
                CanonicalName = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                HierarchyPathJson = table.Column<string>(type: "text", nullable: true),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_CanonicalActivities", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "ClientContext",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                UserId = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                Industry = table.Column<string>(type: "text", nullable: true),
                CompanySize = table.Column<string>(type: "text", nullable: true),
                ErpSystems = table.Column<string>(type: "text", nullable: true),
                ProcessMaturity = table.Column<int>(type: "integer", nullable: false),
                LicensedModules = table.Column<string>(type: "jsonb", nullable: false),
                Role = table.Column<string>(type: "text", nullable: true),
                Function = table.Column<string>(type: "text", nullable: true),
                EngagementLevel = table.Column<int>(type: "integer", nullable: false),
                CommunicationDepth = table.Column<string>(type: "text", nullable: false),
                DataAvailable = table.Column<string>(type: "jsonb", nullable: false),
                DataMissing = table.Column<string>(type: "jsonb", nullable: false),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ClientContext", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "ComparisonContexts",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                BusinessProcessId = table.Column<Guid>(type: "uuid", nullable: false),
                ConversationId = table.Column<Guid>(type: "uuid", nullable: true),
                Title = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                ResolutionLevel = table.Column<int>(type: "integer", nullable: false),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ComparisonContexts", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "ComparisonRuleAlerts",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                ComparisonRuleId = table.Column<Guid>(type: "uuid", nullable: false),
                BusinessProcessId = table.Column<Guid>(type: "uuid", nullable: false),
                Severity = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                Title = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                Body = table.Column<string>(type: "text", nullable: false),
                MatchedConditionsJson = table.Column<string>(type: "text", nullable: false),
                DiffSummaryJson = table.Column<string>(type: "text", nullable: false),
                TriggeredAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                BaselineSnapshotId = table.Column<Guid>(type: "uuid", nullable: false),
                CandidateSnapshotId = table.Column<Guid>(type: "uuid", nullable: false),
                Acknowledged = table.Column<bool>(type: "boolean", nullable: false),
                DeliveryStatusJson = table.Column<string>(type: "text", nullable: false),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ComparisonRuleAlerts", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "ComparisonRules",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                BusinessProcessId = table.Column<Guid>(type: "uuid", nullable: false),
                OwnerUserId = table.Column<Guid>(type: "uuid", nullable: false),
                Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                Source = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                Description = table.Column<string>(type: "text", nullable: true),
                Status = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                Trigger = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                ScheduleInterval = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                BaselineMode = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                PinnedBaselineSnapshotId = table.Column<Guid>(type: "uuid", nullable: true),
                WindowDays = table.Column<int>(type: "integer", nullable: true),
                ConditionsJson = table.Column<string>(type: "text", nullable: false),
                Notify = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                NotificationChannelId = table.Column<Guid>(type: "uuid", nullable: true),
                Severity = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                ConversationId = table.Column<Guid>(type: "uuid", nullable: true),
                CooldownHours = table.Column<int>(type: "integer", nullable: false),
                LastCandidateSnapshotId = table.Column<Guid>(type: "uuid", nullable: true),
                LastEvaluatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                LastEvalTriggered = table.Column<bool>(type: "boolean", nullable: false),
                LastAlertAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                LastEvalError = table.Column<string>(type: "text", nullable: true),
                TimesEvaluated = table.Column<int>(type: "integer", nullable: false),
                TimesTriggered = table.Column<int>(type: "integer", nullable: false),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ComparisonRules", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "ConformanceCheckResults",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                BusinessProcessId = table.Column<Guid>(type: "uuid", nullable: false),
                BpmnSnapshotId = table.Column<Guid>(type: "uuid", nullable: false),
                LogSnapshotId = table.Column<Guid>(type: "uuid", nullable: false),
                Fitness = table.Column<double>(type: "double precision", nullable: false),
                Precision = table.Column<double>(type: "double precision", nullable: false),
                DeviationsJson = table.Column<string>(type: "text", nullable: false),
                DeviationCount = table.Column<int>(type: "integer", nullable: false),
                VariantCount = table.Column<int>(type: "integer", nullable: false),
                CappedVariantCount = table.Column<int>(type: "integer", nullable: false),
                AlignmentCoverage = table.Column<double>(type: "double precision", nullable: false),
                CompleteFitness = table.Column<double>(type: "double precision", nullable: true),
                CompleteCaseCount = table.Column<int>(type: "integer", nullable: true),
                IncompleteCaseCount = table.Column<int>(type: "integer", nullable: true),
                Status = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                DiagnosticsJson = table.Column<string>(type: "text", nullable: false),
                ComputedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ConformanceCheckResults", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "dfg_narration_headlines",
            schema: "ai",
            columns: table => new
            {
                MarkerId = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                SnapshotId = table.Column<Guid>(type: "uuid", nullable: false),
                TimestampMs = table.Column<long>(type: "bigint", nullable: false),
                MarkerKind = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                Headline = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: false),
                GeneratedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()")
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_dfg_narration_headlines", x => new { x.SnapshotId, x.MarkerId });
            });

        migrationBuilder.CreateTable(
            name: "EmployeeExternalIdentities",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                EmployeeRowId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                SourceSystem = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                ExternalId = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                Status = table.Column<int>(type: "integer", nullable: false),
                Confidence = table.Column<float>(type: "real", nullable: false),
                Method = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                ProposedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                ProposedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                ConfirmedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                ConfirmedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                RejectedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                RejectedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                RejectReason = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()"),
                DisplayName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                Email = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                AvatarUrl = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_EmployeeExternalIdentities", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "EvvivioUserEmployeeLinks",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                UserId = table.Column<Guid>(type: "uuid", nullable: false),
                EmployeeRowId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                Status = table.Column<int>(type: "integer", nullable: false),
                Confidence = table.Column<float>(type: "real", nullable: false),
                Method = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                ProposedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                ProposedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                ConfirmedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                ConfirmedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                RejectedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                RejectedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                RejectReason = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                AssignReason = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()")
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_EvvivioUserEmployeeLinks", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "InsightFeedbacks",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                UserId = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                InsightId = table.Column<Guid>(type: "uuid", nullable: false),
                InsightType = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                Feedback = table.Column<string>(type: "text", nullable: false),
                UserComment = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_InsightFeedbacks", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "OperatorConnections",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Name = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                BaseUrl = table.Column<string>(type: "character varying(2048)", maxLength: 2048, nullable: false),
                EncryptedPat = table.Column<string>(type: "text", nullable: false),
                IsActive = table.Column<bool>(type: "boolean", nullable: false),
                HealthStatus = table.Column<string>(type: "text", nullable: true),
                LastHealthCheck = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_OperatorConnections", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "PersonalMemory",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                UserId = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                Category = table.Column<string>(type: "text", nullable: false),
                Content = table.Column<string>(type: "text", nullable: false),
                EncryptedContent = table.Column<string>(type: "text", nullable: false),
                Metadata = table.Column<Dictionary<string, string>>(type: "jsonb", nullable: false),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PersonalMemory", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "PigActors",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                ExternalId = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                ActorType = table.Column<string>(type: "text", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PigActors", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "PigProcessMaps",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                BusinessProcessId = table.Column<Guid>(type: "uuid", nullable: false),
                Name = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                Description = table.Column<string>(type: "text", nullable: true),
                Version = table.Column<int>(type: "integer", nullable: false),
                ParentVersionId = table.Column<Guid>(type: "uuid", nullable: true),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PigProcessMaps", x => x.Id);
                table.ForeignKey(
                    name: "FK_PigProcessMaps_PigProcessMaps_ParentVersionId",
                    column: x => x.ParentVersionId,
                    principalSchema: "ai",
                    principalTable: "PigProcessMaps",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.SetNull);
            });

        migrationBuilder.CreateTable(
            name: "PigSystems",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                SystemType = table.Column<string>(type: "text", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PigSystems", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "ProcessRecommendations",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                BusinessProcessId = table.Column<Guid>(type: "uuid", nullable: false),
                RecommendationKey = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                Type = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                TargetActivity = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                Title = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                Rationale = table.Column<string>(type: "text", nullable: false),
                ExpectedBenefitHours = table.Column<double>(type: "double precision", nullable: false),
                AffectedCasesJson = table.Column<string>(type: "text", nullable: false),
                ProposedRunId = table.Column<Guid>(type: "uuid", nullable: true),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                Status = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                AcceptedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                AcceptedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                BaselineMetricName = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                BaselineValue = table.Column<double>(type: "double precision", nullable: true),
                BaselineRunId = table.Column<Guid>(type: "uuid", nullable: true),
                BaselineSnapshotJson = table.Column<string>(type: "text", nullable: true),
                MeasuredAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                OutcomeValue = table.Column<double>(type: "double precision", nullable: true),
                EffectDelta = table.Column<double>(type: "double precision", nullable: true),
                CausalAttributableDelta = table.Column<double>(type: "double precision", nullable: true),
                ControlTrendDelta = table.Column<double>(type: "double precision", nullable: true),
                EffectConfidence = table.Column<string>(type: "text", nullable: true),
                EffectVerdict = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                MeasuredRunId = table.Column<Guid>(type: "uuid", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ProcessRecommendations", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "ProcessSnapshots",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                BusinessProcessId = table.Column<Guid>(type: "uuid", nullable: false),
                SourceKind = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                WindowFrom = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                WindowTo = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                RunId = table.Column<Guid>(type: "uuid", nullable: true),
                RootMapId = table.Column<Guid>(type: "uuid", nullable: true),
                HierarchyManifestJson = table.Column<string>(type: "text", nullable: true),
                BpmnAnchorsJson = table.Column<string>(type: "text", nullable: true),
                VariantsJson = table.Column<string>(type: "text", nullable: true),
                ConversionDiagnosticsJson = table.Column<string>(type: "text", nullable: true),
                IsTruncated = table.Column<bool>(type: "boolean", nullable: false),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                DfgJson = table.Column<string>(type: "text", nullable: false),
                MetricsJson = table.Column<string>(type: "text", nullable: false),
                Label = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                PetriNetJson = table.Column<string>(type: "text", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ProcessSnapshots", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "UnmappedResources",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                SourceSystem = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                SourceContextKey = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                RawResource = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: false),
                Occurrences = table.Column<long>(type: "bigint", nullable: false),
                FirstSeenAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                LastSeenAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                SuggestedEmployeeRowId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                SuggestedConfidence = table.Column<float>(type: "real", nullable: true),
                SuggestedMethod = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                ResolvedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()")
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_UnmappedResources", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "WatchedTasks",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                TaskType = table.Column<string>(type: "text", nullable: false),
                ConversationId = table.Column<Guid>(type: "uuid", nullable: false),
                ExternalTaskId = table.Column<string>(type: "text", nullable: false),
                Status = table.Column<string>(type: "text", nullable: false),
                UserId = table.Column<string>(type: "text", nullable: false),
                ClaimedBy = table.Column<string>(type: "text", nullable: true),
                ClaimedUntil = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                NextCheckAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                PageId = table.Column<string>(type: "text", nullable: true),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                CompletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                DiscoveryContextId = table.Column<Guid>(type: "uuid", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_WatchedTasks", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "AgentRunAuditEntries",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                AgentSessionId = table.Column<Guid>(type: "uuid", nullable: false),
                Sequence = table.Column<int>(type: "integer", nullable: false),
                Timestamp = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                EntryType = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                ToolName = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                ModelId = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                Provider = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                PayloadJson = table.Column<string>(type: "jsonb", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_AgentRunAuditEntries", x => x.Id);
                table.ForeignKey(
                    name: "FK_AgentRunAuditEntries_AgentSessions_AgentSessionId",
                    column: x => x.AgentSessionId,
                    principalSchema: "ai",
                    principalTable: "AgentSessions",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateTable(
            name: "BusinessProcessEventTypes",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                BusinessProcessId = table.Column<Guid>(type: "uuid", nullable: false),
                EventType = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                IsCaseInitiator = table.Column<bool>(type: "boolean", nullable: false),
                AttributeFiltersJson = table.Column<string>(type: "text", nullable: false),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_BusinessProcessEventTypes", x => x.Id);
                table.ForeignKey(
                    name: "FK_BusinessProcessEventTypes_BusinessProcesses_BusinessProcess~",
                    column: x => x.BusinessProcessId,
                    principalSchema: "ai",
                    principalTable: "BusinessProcesses",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "BusinessProcessKpiTargets",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                BusinessProcessId = table.Column<Guid>(type: "uuid", nullable: false),
                Kind = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                TargetValue = table.Column<double>(type: "double precision", nullable: false),
                Activity = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: true),
                ObjectType = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_BusinessProcessKpiTargets", x => x.Id);
                table.ForeignKey(
                    name: "FK_BusinessProcessKpiTargets_BusinessProcesses_BusinessProcess~",
                    column: x => x.BusinessProcessId,
                    principalSchema: "ai",
                    principalTable: "BusinessProcesses",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "DiscoveryPipelineRuns",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false, defaultValueSql: "gen_random_uuid()"),
                BusinessProcessId = table.Column<Guid>(type: "uuid", nullable: false),
                ProcessName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                TriggeredByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                TriggerSource = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                DataSourceType = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                Status = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                StartedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                CompletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                DurationMs = table.Column<long>(type: "bigint", nullable: true),
                ModuleResults = table.Column<JsonDocument>(type: "jsonb", nullable: true),
                SignalCount = table.Column<int>(type: "integer", nullable: false),
                Error = table.Column<string>(type: "text", nullable: true),
                EnrichedDfgJson = table.Column<string>(type: "jsonb", nullable: true),
                PerformanceResultsJson = table.Column<string>(type: "jsonb", nullable: true),
                CompletenessReportJson = table.Column<string>(type: "jsonb", nullable: true),
                DataSpanStartUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                DataSpanEndUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                PigProcessMapId = table.Column<Guid>(type: "uuid", nullable: true),
                ValueResultsJson = table.Column<string>(type: "text", nullable: true),
                KpiResultsJson = table.Column<string>(type: "text", nullable: true),
                CaseRiskJson = table.Column<string>(type: "text", nullable: true),
                BacktestReportJson = table.Column<string>(type: "text", nullable: true),
                ForwardForecastJson = table.Column<string>(type: "text", nullable: true),
                StableLayoutModelJson = table.Column<string>(type: "jsonb", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_DiscoveryPipelineRuns", x => x.Id);
                table.ForeignKey(
                    name: "FK_DiscoveryPipelineRuns_BusinessProcesses_BusinessProcessId",
                    column: x => x.BusinessProcessId,
                    principalSchema: "ai",
                    principalTable: "BusinessProcesses",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateTable(
            name: "EntityEmbeddings",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Kind = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                BusinessProcessId = table.Column<Guid>(type: "uuid", nullable: true),
                SourceId = table.Column<Guid>(type: "uuid", nullable: true),
                Text = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: false),
                TextHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                Embedding = table.Column<Vector>(type: "vector(1024)", nullable: false),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()")
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_EntityEmbeddings", x => x.Id);
                table.ForeignKey(
                    name: "FK_EntityEmbeddings_BusinessProcesses_BusinessProcessId",
                    column: x => x.BusinessProcessId,
                    principalSchema: "ai",
                    principalTable: "BusinessProcesses",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "NotificationChannels",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                BusinessProcessId = table.Column<Guid>(type: "uuid", nullable: false),
                Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                ChannelType = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                ConfigJson = table.Column<string>(type: "text", nullable: false),
                IsActive = table.Column<bool>(type: "boolean", nullable: false),
                OwnerUserId = table.Column<Guid>(type: "uuid", nullable: false),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_NotificationChannels", x => x.Id);
                table.ForeignKey(
                    name: "FK_NotificationChannels_BusinessProcesses_BusinessProcessId",
                    column: x => x.BusinessProcessId,
                    principalSchema: "ai",
                    principalTable: "BusinessProcesses",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateTable(
            name: "ObjectTypeDefinitions",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                BusinessProcessId = table.Column<Guid>(type: "uuid", nullable: false),
                TypeName = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                SourceSystem = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                Category = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                IdExtractionJson = table.Column<string>(type: "text", nullable: false),
                AttributeSchemaJson = table.Column<string>(type: "text", nullable: false),
                StateAttribute = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                IsCaseIdentifier = table.Column<bool>(type: "boolean", nullable: false),
                IsInScope = table.Column<bool>(type: "boolean", nullable: false),
                MaxInstances = table.Column<int>(type: "integer", nullable: true),
                AttributeFiltersJson = table.Column<string>(type: "text", nullable: false),
                IntentMapId = table.Column<Guid>(type: "uuid", nullable: true),
                IntentMapGeneratedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                IntentMapIsDraft = table.Column<bool>(type: "boolean", nullable: false, defaultValue: false),
                OwnerUserId = table.Column<Guid>(type: "uuid", nullable: false),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()"),
                UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()"),
                UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ObjectTypeDefinitions", x => x.Id);
                table.ForeignKey(
                    name: "FK_ObjectTypeDefinitions_BusinessProcesses_BusinessProcessId",
                    column: x => x.BusinessProcessId,
                    principalSchema: "ai",
                    principalTable: "BusinessProcesses",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateTable(
            name: "PigDirectives",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                BusinessProcessId = table.Column<Guid>(type: "uuid", nullable: false),
                Name = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                Description = table.Column<string>(type: "text", nullable: false),
                Tier = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                ReactsToSignal = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                ConditionsJson = table.Column<string>(type: "text", nullable: true),
                SemanticPrompt = table.Column<string>(type: "text", nullable: true),
                ActionType = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                ActionConfigJson = table.Column<string>(type: "text", nullable: true),
                Status = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                Source = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                SourceConversationId = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                TimesEvaluated = table.Column<int>(type: "integer", nullable: false),
                TimesTriggered = table.Column<int>(type: "integer", nullable: false),
                LastTriggeredAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                PromotionAttempted = table.Column<bool>(type: "boolean", nullable: false),
                OwnerUserId = table.Column<Guid>(type: "uuid", nullable: false),
                UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()"),
                UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()")
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PigDirectives", x => x.Id);
                table.ForeignKey(
                    name: "FK_PigDirectives_BusinessProcesses_BusinessProcessId",
                    column: x => x.BusinessProcessId,
                    principalSchema: "ai",
                    principalTable: "BusinessProcesses",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateTable(
            name: "PigDriftReports",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                BusinessProcessId = table.Column<Guid>(type: "uuid", nullable: false),
                IsBaseline = table.Column<bool>(type: "boolean", nullable: false),
                StructuralDriftScore = table.Column<double>(type: "double precision", nullable: false),
                FrequencyDriftScore = table.Column<double>(type: "double precision", nullable: false),
                PerformanceDriftScore = table.Column<double>(type: "double precision", nullable: false),
                Details = table.Column<string>(type: "text", nullable: true),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()")
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PigDriftReports", x => x.Id);
                table.ForeignKey(
                    name: "FK_PigDriftReports_BusinessProcesses_BusinessProcessId",
                    column: x => x.BusinessProcessId,
                    principalSchema: "ai",
                    principalTable: "BusinessProcesses",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateTable(
            name: "ActivityMappings",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                BusinessProcessId = table.Column<Guid>(type: "uuid", nullable: false),
                SourceNodeId = table.Column<string>(type: "text", nullable: false),
                SourceKind = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                SourceActivityName = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                CanonicalActivityId = table.Column<Guid>(type: "uuid", nullable: false),
                Confidence = table.Column<double>(type: "double precision", nullable: false),
                IsManualOverride = table.Column<bool>(type: "boolean", nullable: false),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ActivityMappings", x => x.Id);
                table.ForeignKey(
                    name: "FK_ActivityMappings_CanonicalActivities_CanonicalActivityId",
                    column: x => x.CanonicalActivityId,
                    principalSchema: "ai",
                    principalTable: "CanonicalActivities",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateTable(
            name: "IngestionJobs",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                OperatorConnectionId = table.Column<Guid>(type: "uuid", nullable: true),
                BusinessProcessId = table.Column<Guid>(type: "uuid", nullable: false),
                Source = table.Column<int>(type: "integer", nullable: false, defaultValue: 0),
                SourceSystemTag = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                ProcessName = table.Column<string>(type: "text", nullable: false),
                Description = table.Column<string>(type: "text", nullable: false),
                EncryptedSecret = table.Column<string>(type: "text", nullable: false),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                UploadedFileName = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: true),
                ContentHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                UploadedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                ExpiresAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                Status = table.Column<int>(type: "integer", nullable: false),
                EventsReceived = table.Column<int>(type: "integer", nullable: false),
                BatchesReceived = table.Column<int>(type: "integer", nullable: false),
                LastBatchSeq = table.Column<int>(type: "integer", nullable: false),
                CompletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                MappingId = table.Column<string>(type: "text", nullable: true),
                ActivitiesJson = table.Column<string>(type: "text", nullable: true),
                FieldMappingJson = table.Column<string>(type: "text", nullable: true),
                Error = table.Column<string>(type: "text", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_IngestionJobs", x => x.Id);
                table.ForeignKey(
                    name: "FK_IngestionJobs_OperatorConnections_OperatorConnectionId",
                    column: x => x.OperatorConnectionId,
                    principalSchema: "ai",
                    principalTable: "OperatorConnections",
                    principalColumn: "Id");
            });

        migrationBuilder.CreateTable(
            name: "PigActionRequests",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                ProcessMapId = table.Column<Guid>(type: "uuid", nullable: false),
                DiscoveryContextId = table.Column<Guid>(type: "uuid", nullable: false),
                RelatedInsightId = table.Column<Guid>(type: "uuid", nullable: true),
                ActionType = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                Tier = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                Status = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                ParametersJson = table.Column<string>(type: "text", nullable: false),
                Reasoning = table.Column<string>(type: "text", nullable: false),
                ResultMessage = table.Column<string>(type: "character varying(2048)", maxLength: 2048, nullable: true),
                ReviewedBy = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                IdempotencyKey = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                ExecutedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PigActionRequests", x => x.Id);
                table.ForeignKey(
                    name: "FK_PigActionRequests_PigProcessMaps_ProcessMapId",
                    column: x => x.ProcessMapId,
                    principalSchema: "ai",
                    principalTable: "PigProcessMaps",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "PigAnomalies",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                ProcessMapId = table.Column<Guid>(type: "uuid", nullable: false),
                Type = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                Severity = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                AffectedEntity = table.Column<string>(type: "text", nullable: false),
                Description = table.Column<string>(type: "text", nullable: false),
                DetectedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PigAnomalies", x => x.Id);
                table.ForeignKey(
                    name: "FK_PigAnomalies_PigProcessMaps_ProcessMapId",
                    column: x => x.ProcessMapId,
                    principalSchema: "ai",
                    principalTable: "PigProcessMaps",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "PigInsights",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                ProcessMapId = table.Column<Guid>(type: "uuid", nullable: false),
                DiscoveryContextId = table.Column<Guid>(type: "uuid", nullable: false),
                Category = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                Surface = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false, defaultValue: "Process"),
                Severity = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                Title = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                Description = table.Column<string>(type: "text", nullable: false),
                Recommendations = table.Column<string>(type: "text", nullable: true),
                RelatedEntityId = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                EvidenceJson = table.Column<string>(type: "jsonb", nullable: true),
                Confidence = table.Column<double>(type: "double precision", nullable: true),
                FindingKey = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                Status = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false, defaultValue: "Active"),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                LastSeenAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                OccurrenceCount = table.Column<int>(type: "integer", nullable: false, defaultValue: 1),
                Source = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false, defaultValue: "Pipeline"),
                IsDismissed = table.Column<bool>(type: "boolean", nullable: false, defaultValue: false),
                ProcessName = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PigInsights", x => x.Id);
                table.ForeignKey(
                    name: "FK_PigInsights_PigProcessMaps_ProcessMapId",
                    column: x => x.ProcessMapId,
                    principalSchema: "ai",
                    principalTable: "PigProcessMaps",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "PigProcessSteps",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                ProcessMapId = table.Column<Guid>(type: "uuid", nullable: false),
                Name = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                StepOrder = table.Column<int>(type: "integer", nullable: false),
                AvgDuration = table.Column<TimeSpan>(type: "interval", nullable: false),
                NextStepId = table.Column<Guid>(type: "uuid", nullable: true),
                LinkedMapNodeId = table.Column<Guid>(type: "uuid", nullable: true),
                MatchConfidence = table.Column<double>(type: "double precision", nullable: true),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PigProcessSteps", x => x.Id);
                table.ForeignKey(
                    name: "FK_PigProcessSteps_PigProcessMaps_ProcessMapId",
                    column: x => x.ProcessMapId,
                    principalSchema: "ai",
                    principalTable: "PigProcessMaps",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_PigProcessSteps_PigProcessSteps_NextStepId",
                    column: x => x.NextStepId,
                    principalSchema: "ai",
                    principalTable: "PigProcessSteps",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.SetNull);
            });

        migrationBuilder.CreateTable(
            name: "PigProcessVariants",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                ProcessMapId = table.Column<Guid>(type: "uuid", nullable: false),
                Fingerprint = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                StepSequence = table.Column<string>(type: "text", nullable: false),
                CaseCount = table.Column<int>(type: "integer", nullable: false),
                IsGoldenPath = table.Column<bool>(type: "boolean", nullable: false),
                AvgDuration = table.Column<TimeSpan>(type: "interval", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PigProcessVariants", x => x.Id);
                table.ForeignKey(
                    name: "FK_PigProcessVariants_PigProcessMaps_ProcessMapId",
                    column: x => x.ProcessMapId,
                    principalSchema: "ai",
                    principalTable: "PigProcessMaps",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "ComparisonSnapshots",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                ComparisonContextId = table.Column<Guid>(type: "uuid", nullable: false),
                ProcessSnapshotId = table.Column<Guid>(type: "uuid", nullable: false),
                Position = table.Column<int>(type: "integer", nullable: false),
                AddedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ComparisonSnapshots", x => x.Id);
                table.ForeignKey(
                    name: "FK_ComparisonSnapshots_ComparisonContexts_ComparisonContextId",
                    column: x => x.ComparisonContextId,
                    principalSchema: "ai",
                    principalTable: "ComparisonContexts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_ComparisonSnapshots_ProcessSnapshots_ProcessSnapshotId",
                    column: x => x.ProcessSnapshotId,
                    principalSchema: "ai",
                    principalTable: "ProcessSnapshots",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateTable(
            name: "PigDirectiveExecutions",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                DirectiveId = table.Column<Guid>(type: "uuid", nullable: false),
                EvaluatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                DiscoveryContextId = table.Column<Guid>(type: "uuid", nullable: false),
                Triggered = table.Column<bool>(type: "boolean", nullable: false),
                Reasoning = table.Column<string>(type: "text", nullable: true),
                ActionResult = table.Column<string>(type: "text", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PigDirectiveExecutions", x => x.Id);
                table.ForeignKey(
                    name: "FK_PigDirectiveExecutions_PigDirectives_DirectiveId",
                    column: x => x.DirectiveId,
                    principalSchema: "ai",
                    principalTable: "PigDirectives",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "ChatAttachments",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                SessionId = table.Column<Guid>(type: "uuid", nullable: false),
                OwnerUserId = table.Column<Guid>(type: "uuid", nullable: false),
                UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                FileName = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                ContentType = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                SizeBytes = table.Column<long>(type: "bigint", nullable: false),
                StoragePath = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                SniffedKind = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false, defaultValue: "unknown"),
                SniffedColumnsJson = table.Column<string>(type: "jsonb", nullable: true),
                RowCountEstimate = table.Column<int>(type: "integer", nullable: false),
                PreviewJson = table.Column<string>(type: "jsonb", nullable: true),
                CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()"),
                UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()"),
                ExpiresAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                ConsumedByJobId = table.Column<Guid>(type: "uuid", nullable: true),
                Status = table.Column<int>(type: "integer", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ChatAttachments", x => x.Id);
                table.ForeignKey(
                    name: "FK_ChatAttachments_IngestionJobs_ConsumedByJobId",
                    column: x => x.ConsumedByJobId,
                    principalSchema: "ai",
                    principalTable: "IngestionJobs",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateTable(
            name: "IngestionEvents",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityAlwaysColumn),
                JobId = table.Column<Guid>(type: "uuid", nullable: false),
                CaseId = table.Column<string>(type: "text", nullable: false),
                Activity = table.Column<string>(type: "text", nullable: false),
                Timestamp = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                EndTimestamp = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                Resource = table.Column<string>(type: "text", nullable: true),
                AttributesJson = table.Column<string>(type: "text", nullable: true),
                BatchSeq = table.Column<int>(type: "integer", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_IngestionEvents", x => x.Id);
                table.ForeignKey(
                    name: "FK_IngestionEvents_IngestionJobs_JobId",
                    column: x => x.JobId,
                    principalSchema: "ai",
                    principalTable: "IngestionJobs",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "PigInsightSnapshots",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                InsightId = table.Column<Guid>(type: "uuid", nullable: true),
                BusinessProcessId = table.Column<Guid>(type: "uuid", nullable: false),
                ProcessMapId = table.Column<Guid>(type: "uuid", nullable: false),
                DiscoveryContextId = table.Column<Guid>(type: "uuid", nullable: false),
                RunAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                StatusAtRun = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                OccurrenceCountAtRun = table.Column<int>(type: "integer", nullable: false),
                FindingKey = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                Category = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                Surface = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false, defaultValue: "Process"),
                Severity = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                Title = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                Description = table.Column<string>(type: "text", nullable: false),
                Recommendations = table.Column<string>(type: "text", nullable: true),
                RelatedEntityId = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                EvidenceJson = table.Column<string>(type: "jsonb", nullable: true),
                Confidence = table.Column<double>(type: "double precision", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PigInsightSnapshots", x => x.Id);
                table.ForeignKey(
                    name: "FK_PigInsightSnapshots_PigInsights_InsightId",
                    column: x => x.InsightId,
                    principalSchema: "ai",
                    principalTable: "PigInsights",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.SetNull);
            });

        migrationBuilder.CreateTable(
            name: "PigBusinessRules",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                ProcessStepId = table.Column<Guid>(type: "uuid", nullable: false),
                Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                Expression = table.Column<string>(type: "text", nullable: false),
                RuleType = table.Column<string>(type: "text", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PigBusinessRules", x => x.Id);
                table.ForeignKey(
                    name: "FK_PigBusinessRules_PigProcessSteps_ProcessStepId",
                    column: x => x.ProcessStepId,
                    principalSchema: "ai",
                    principalTable: "PigProcessSteps",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "PigSLADefinitions",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                ProcessStepId = table.Column<Guid>(type: "uuid", nullable: false),
                MaxDuration = table.Column<TimeSpan>(type: "interval", nullable: false),
                WarningThreshold = table.Column<TimeSpan>(type: "interval", nullable: false),
                EscalationPolicy = table.Column<string>(type: "text", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PigSLADefinitions", x => x.Id);
                table.ForeignKey(
                    name: "FK_PigSLADefinitions_PigProcessSteps_ProcessStepId",
                    column: x => x.ProcessStepId,
                    principalSchema: "ai",
                    principalTable: "PigProcessSteps",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "PigCases",
            schema: "ai",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                CaseExternalId = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                Status = table.Column<string>(type: "text", nullable: false),
                ProcessMapId = table.Column<Guid>(type: "uuid", nullable: false),
                ProcessVariantId = table.Column<Guid>(type: "uuid", nullable: true),
                StartedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                CompletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PigCases", x => x.Id);
                table.ForeignKey(
                    name: "FK_PigCases_PigProcessMaps_ProcessMapId",
                    column: x => x.ProcessMapId,
                    principalSchema: "ai",
                    principalTable: "PigProcessMaps",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_PigCases_PigProcessVariants_ProcessVariantId",
                    column: x => x.ProcessVariantId,
                    principalSchema: "ai",
                    principalTable: "PigProcessVariants",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.SetNull);
            });

        migrationBuilder.CreateIndex(
            name: "IX_ActionOutcomes_ProcessName",
            schema: "ai",
            table: "ActionOutcomes",
            column: "ProcessName");

        migrationBuilder.CreateIndex(
            name: "IX_ActionOutcomes_Status",
            schema: "ai",
            table: "ActionOutcomes",
            column: "Status");

        migrationBuilder.CreateIndex(
            name: "ix_activitymappings_businessprocess_source",
            schema: "ai",
            table: "ActivityMappings",
            columns: new[] { "BusinessProcessId", "SourceKind", "SourceActivityName" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_ActivityMappings_CanonicalActivityId",
            schema: "ai",
            table: "ActivityMappings",
            column: "CanonicalActivityId");

        migrationBuilder.CreateIndex(
            name: "IX_AgentRunAuditEntries_AgentSessionId_Sequence",
            schema: "ai",
            table: "AgentRunAuditEntries",
            columns: new[] { "AgentSessionId", "Sequence" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_AgentSessions_AgentId",
            schema: "ai",
            table: "AgentSessions",
            column: "AgentId");

        migrationBuilder.CreateIndex(
            name: "IX_AgentSessions_AgentId_BusinessProcessId_IdempotencyToken",
            schema: "ai",
            table: "AgentSessions",
            columns: new[] { "AgentId", "BusinessProcessId", "IdempotencyToken" },
            unique: true,
            filter: "\"IdempotencyToken\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_AgentSessions_BusinessProcessId_StartedAt",
            schema: "ai",
            table: "AgentSessions",
            columns: new[] { "BusinessProcessId", "StartedAt" },
            descending: new[] { false, true });

        migrationBuilder.CreateIndex(
            name: "IX_AgentSessions_ParentSessionId",
            schema: "ai",
            table: "AgentSessions",
            column: "ParentSessionId",
            filter: "\"ParentSessionId\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_AiTokenUsage_OperationType_CreatedAt",
            schema: "ai",
            table: "AiTokenUsage",
            columns: new[] { "OperationType", "CreatedAt" },
            descending: new[] { false, true });

        migrationBuilder.CreateIndex(
            name: "IX_AiTokenUsage_UserId_CreatedAt",
            schema: "ai",
            table: "AiTokenUsage",
            columns: new[] { "UserId", "CreatedAt" },
            descending: new[] { false, true });

        migrationBuilder.CreateIndex(
            name: "IX_AnalysisSnapshots_AnalyzedAt",
            schema: "ai",
            table: "AnalysisSnapshots",
            column: "AnalyzedAt");

        migrationBuilder.CreateIndex(
            name: "IX_AnalysisSnapshots_ProcessName",
            schema: "ai",
            table: "AnalysisSnapshots",
            column: "ProcessName");

        migrationBuilder.CreateIndex(
            name: "IX_BusinessProcesses_IntentMapId",
            schema: "ai",
            table: "BusinessProcesses",
            column: "IntentMapId",
            filter: "\"IntentMapId\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_BusinessProcesses_Observability",
            schema: "ai",
            table: "BusinessProcesses",
            column: "Observability",
            filter: "\"ArchivedAt\" IS NULL");

        migrationBuilder.CreateIndex(
            name: "IX_BusinessProcesses_ObservabilityResumeAt",
            schema: "ai",
            table: "BusinessProcesses",
            column: "ObservabilityResumeAt",
            filter: "\"ObservabilityResumeAt\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_BusinessProcesses_OwnerUserId",
            schema: "ai",
            table: "BusinessProcesses",
            column: "OwnerUserId");

        migrationBuilder.CreateIndex(
            name: "IX_BusinessProcessEventTypes_BusinessProcessId_EventType",
            schema: "ai",
            table: "BusinessProcessEventTypes",
            columns: new[] { "BusinessProcessId", "EventType" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_BusinessProcessEventTypes_EventType",
            schema: "ai",
            table: "BusinessProcessEventTypes",
            column: "EventType");

        migrationBuilder.CreateIndex(
            name: "IX_BusinessProcessKpiTargets_BusinessProcessId",
            schema: "ai",
            table: "BusinessProcessKpiTargets",
            column: "BusinessProcessId");

        migrationBuilder.CreateIndex(
            name: "IX_BusinessProcessObservabilityLogs_BusinessProcessId_ChangedAt",
            schema: "ai",
            table: "BusinessProcessObservabilityLogs",
            columns: new[] { "BusinessProcessId", "ChangedAt" },
            descending: new[] { false, true });

        migrationBuilder.CreateIndex(
            name: "IX_CalibratedThresholds_ProcessName_MetricName",
            schema: "ai",
            table: "CalibratedThresholds",
            columns: new[] { "ProcessName", "MetricName" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "ix_canonicalactivities_businessprocess_name",
            schema: "ai",
            table: "CanonicalActivities",
            columns: new[] { "BusinessProcessId", "CanonicalName" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_ChatAttachments_ConsumedByJobId",
            schema: "ai",
            table: "ChatAttachments",
            column: "ConsumedByJobId");

        migrationBuilder.CreateIndex(
            name: "IX_ChatAttachments_Session_Status_ExpiresAt",
            schema: "ai",
            table: "ChatAttachments",
            columns: new[] { "SessionId", "Status", "ExpiresAt" });

        migrationBuilder.CreateIndex(
            name: "IX_ClientContext_UserId",
            schema: "ai",
            table: "ClientContext",
            column: "UserId",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_ComparisonContexts_BusinessProcessId",
            schema: "ai",
            table: "ComparisonContexts",
            column: "BusinessProcessId");

        migrationBuilder.CreateIndex(
            name: "IX_ComparisonRuleAlerts_ComparisonRuleId_TriggeredAt",
            schema: "ai",
            table: "ComparisonRuleAlerts",
            columns: new[] { "ComparisonRuleId", "TriggeredAt" });

        migrationBuilder.CreateIndex(
            name: "IX_ComparisonRules_BusinessProcessId_Status_Trigger",
            schema: "ai",
            table: "ComparisonRules",
            columns: new[] { "BusinessProcessId", "Status", "Trigger" });

        migrationBuilder.CreateIndex(
            name: "ix_comparisonsnapshots_context_snapshot",
            schema: "ai",
            table: "ComparisonSnapshots",
            columns: new[] { "ComparisonContextId", "ProcessSnapshotId" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_ComparisonSnapshots_ProcessSnapshotId",
            schema: "ai",
            table: "ComparisonSnapshots",
            column: "ProcessSnapshotId");

        migrationBuilder.CreateIndex(
            name: "IX_ConformanceCheckResults_BpmnSnapshotId_LogSnapshotId",
            schema: "ai",
            table: "ConformanceCheckResults",
            columns: new[] { "BpmnSnapshotId", "LogSnapshotId" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_ConformanceCheckResults_BusinessProcessId_Status",
            schema: "ai",
            table: "ConformanceCheckResults",
            columns: new[] { "BusinessProcessId", "Status" });

        migrationBuilder.CreateIndex(
            name: "IX_dfg_narration_headlines_SnapshotId_TimestampMs",
            schema: "ai",
            table: "dfg_narration_headlines",
            columns: new[] { "SnapshotId", "TimestampMs" });

        migrationBuilder.CreateIndex(
            name: "IX_DiscoveryPipelineRuns_BusinessProcessId_StartedAt",
            schema: "ai",
            table: "DiscoveryPipelineRuns",
            columns: new[] { "BusinessProcessId", "StartedAt" },
            descending: new[] { false, true });

        migrationBuilder.CreateIndex(
            name: "IX_DiscoveryPipelineRuns_StartedAt",
            schema: "ai",
            table: "DiscoveryPipelineRuns",
            column: "StartedAt",
            descending: new bool[0]);

        migrationBuilder.CreateIndex(
            name: "IX_EmployeeExternalIdentities_EmployeeRowId",
            schema: "ai",
            table: "EmployeeExternalIdentities",
            column: "EmployeeRowId");

        migrationBuilder.CreateIndex(
            name: "IX_EmployeeExternalIdentities_SourceSystem_ExternalId",
            schema: "ai",
            table: "EmployeeExternalIdentities",
            columns: new[] { "SourceSystem", "ExternalId" },
            unique: true,
            filter: "\"Status\" IN (1, 2, 4)");

        migrationBuilder.CreateIndex(
            name: "IX_EmployeeExternalIdentities_Status",
            schema: "ai",
            table: "EmployeeExternalIdentities",
            column: "Status");

        migrationBuilder.CreateIndex(
            name: "IX_EntityEmbeddings_BusinessProcessId",
            schema: "ai",
            table: "EntityEmbeddings",
            column: "BusinessProcessId");

        migrationBuilder.CreateIndex(
            name: "IX_EntityEmbeddings_SourceId",
            schema: "ai",
            table: "EntityEmbeddings",
            column: "SourceId");

        migrationBuilder.CreateIndex(
            name: "IX_EntityEmbeddings_TextHash_Kind",
            schema: "ai",
            table: "EntityEmbeddings",
            columns: new[] { "TextHash", "Kind" },
            unique: true,
            filter: "\"BusinessProcessId\" IS NULL");

        migrationBuilder.CreateIndex(
            name: "IX_EntityEmbeddings_TextHash_Kind_BusinessProcessId",
            schema: "ai",
            table: "EntityEmbeddings",
            columns: new[] { "TextHash", "Kind", "BusinessProcessId" },
            unique: true,
            filter: "\"BusinessProcessId\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_EvvivioUserEmployeeLinks_EmployeeRowId",
            schema: "ai",
            table: "EvvivioUserEmployeeLinks",
            column: "EmployeeRowId",
            unique: true,
            filter: "\"Status\" IN (1, 2, 4)");

        migrationBuilder.CreateIndex(
            name: "IX_EvvivioUserEmployeeLinks_Status",
            schema: "ai",
            table: "EvvivioUserEmployeeLinks",
            column: "Status");

        migrationBuilder.CreateIndex(
            name: "IX_EvvivioUserEmployeeLinks_UserId",
            schema: "ai",
            table: "EvvivioUserEmployeeLinks",
            column: "UserId",
            unique: true,
            filter: "\"Status\" IN (1, 2, 4)");

        migrationBuilder.CreateIndex(
            name: "IX_IngestionEvents_JobId",
            schema: "ai",
            table: "IngestionEvents",
            column: "JobId");

        migrationBuilder.CreateIndex(
            name: "IX_IngestionEvents_JobId_BatchSeq",
            schema: "ai",
            table: "IngestionEvents",
            columns: new[] { "JobId", "BatchSeq" });

        migrationBuilder.CreateIndex(
            name: "IX_IngestionJobs_BusinessProcessId_ContentHash",
            schema: "ai",
            table: "IngestionJobs",
            columns: new[] { "BusinessProcessId", "ContentHash" },
            filter: "\"ContentHash\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_IngestionJobs_BusinessProcessId_Source_CreatedAt",
            schema: "ai",
            table: "IngestionJobs",
            columns: new[] { "BusinessProcessId", "Source", "CreatedAt" });

        migrationBuilder.CreateIndex(
            name: "IX_IngestionJobs_OperatorConnectionId",
            schema: "ai",
            table: "IngestionJobs",
            column: "OperatorConnectionId");

        migrationBuilder.CreateIndex(
            name: "IX_IngestionJobs_Status",
            schema: "ai",
            table: "IngestionJobs",
            column: "Status");

        migrationBuilder.CreateIndex(
            name: "IX_InsightFeedbacks_InsightId",
            schema: "ai",
            table: "InsightFeedbacks",
            column: "InsightId");

        migrationBuilder.CreateIndex(
            name: "IX_InsightFeedbacks_InsightType",
            schema: "ai",
            table: "InsightFeedbacks",
            column: "InsightType");

        migrationBuilder.CreateIndex(
            name: "IX_NotificationChannels_BusinessProcessId",
            schema: "ai",
            table: "NotificationChannels",
            column: "BusinessProcessId");

        migrationBuilder.CreateIndex(
            name: "IX_NotificationChannels_BusinessProcessId_IsActive",
            schema: "ai",
            table: "NotificationChannels",
            columns: new[] { "BusinessProcessId", "IsActive" });

        migrationBuilder.CreateIndex(
            name: "IX_ObjectTypeDefinitions_BusinessProcessId_CaseIdentifier",
            schema: "ai",
            table: "ObjectTypeDefinitions",
            column: "BusinessProcessId",
            unique: true,
            filter: "\"IsCaseIdentifier\"");

        migrationBuilder.CreateIndex(
            name: "IX_ObjectTypeDefinitions_BusinessProcessId_SourceSystem_TypeNa~",
            schema: "ai",
            table: "ObjectTypeDefinitions",
            columns: new[] { "BusinessProcessId", "SourceSystem", "TypeName" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_OperatorConnections_IsActive",
            schema: "ai",
            table: "OperatorConnections",
            column: "IsActive");

        migrationBuilder.CreateIndex(
            name: "IX_PersonalMemory_UserId",
            schema: "ai",
            table: "PersonalMemory",
            column: "UserId");

        migrationBuilder.CreateIndex(
            name: "IX_PigActionRequests_ActionType_RelatedInsightId",
            schema: "ai",
            table: "PigActionRequests",
            columns: new[] { "ActionType", "RelatedInsightId" });

        migrationBuilder.CreateIndex(
            name: "IX_PigActionRequests_IdempotencyKey",
            schema: "ai",
            table: "PigActionRequests",
            column: "IdempotencyKey",
            unique: true,
            filter: "\"Status\" IN ('Pending', 'Executed')");

        migrationBuilder.CreateIndex(
            name: "IX_PigActionRequests_ProcessMapId_DiscoveryContextId",
            schema: "ai",
            table: "PigActionRequests",
            columns: new[] { "ProcessMapId", "DiscoveryContextId" });

        migrationBuilder.CreateIndex(
            name: "IX_PigActors_ExternalId",
            schema: "ai",
            table: "PigActors",
            column: "ExternalId",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_PigAnomalies_ProcessMapId",
            schema: "ai",
            table: "PigAnomalies",
            column: "ProcessMapId");

        migrationBuilder.CreateIndex(
            name: "IX_PigBusinessRules_ProcessStepId",
            schema: "ai",
            table: "PigBusinessRules",
            column: "ProcessStepId");

        migrationBuilder.CreateIndex(
            name: "IX_PigCases_CaseExternalId",
            schema: "ai",
            table: "PigCases",
            column: "CaseExternalId");

        migrationBuilder.CreateIndex(
            name: "IX_PigCases_ProcessMapId",
            schema: "ai",
            table: "PigCases",
            column: "ProcessMapId");

        migrationBuilder.CreateIndex(
            name: "IX_PigCases_ProcessVariantId",
            schema: "ai",
            table: "PigCases",
            column: "ProcessVariantId");

        migrationBuilder.CreateIndex(
            name: "IX_PigDirectiveExecutions_DirectiveId",
            schema: "ai",
            table: "PigDirectiveExecutions",
            column: "DirectiveId");

        migrationBuilder.CreateIndex(
            name: "IX_PigDirectiveExecutions_EvaluatedAt",
            schema: "ai",
            table: "PigDirectiveExecutions",
            column: "EvaluatedAt");

        migrationBuilder.CreateIndex(
            name: "IX_PigDirectives_BusinessProcessId_Status",
            schema: "ai",
            table: "PigDirectives",
            columns: new[] { "BusinessProcessId", "Status" });

        migrationBuilder.CreateIndex(
            name: "IX_PigDriftReports_BusinessProcessId_CreatedAt",
            schema: "ai",
            table: "PigDriftReports",
            columns: new[] { "BusinessProcessId", "CreatedAt" },
            descending: new[] { false, true });

        migrationBuilder.CreateIndex(
            name: "IX_PigInsights_DiscoveryContextId",
            schema: "ai",
            table: "PigInsights",
            column: "DiscoveryContextId");

        migrationBuilder.CreateIndex(
            name: "IX_PigInsights_ProcessMapId",
            schema: "ai",
            table: "PigInsights",
            column: "ProcessMapId");

        migrationBuilder.CreateIndex(
            name: "IX_PigInsights_ProcessMapId_FindingKey",
            schema: "ai",
            table: "PigInsights",
            columns: new[] { "ProcessMapId", "FindingKey" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_PigInsights_ProcessName",
            schema: "ai",
            table: "PigInsights",
            column: "ProcessName");

        migrationBuilder.CreateIndex(
            name: "IX_PigInsights_Severity_LastSeenAt",
            schema: "ai",
            table: "PigInsights",
            columns: new[] { "Severity", "LastSeenAt" });

        migrationBuilder.CreateIndex(
            name: "IX_PigInsights_Status_LastSeenAt",
            schema: "ai",
            table: "PigInsights",
            columns: new[] { "Status", "LastSeenAt" });

        migrationBuilder.CreateIndex(
            name: "IX_PigInsights_Surface_Status_LastSeenAt",
            schema: "ai",
            table: "PigInsights",
            columns: new[] { "Surface", "Status", "LastSeenAt" });

        migrationBuilder.CreateIndex(
            name: "IX_PigInsightSnapshots_BusinessProcessId_RunAt",
            schema: "ai",
            table: "PigInsightSnapshots",
            columns: new[] { "BusinessProcessId", "RunAt" });

        migrationBuilder.CreateIndex(
            name: "IX_PigInsightSnapshots_InsightId_RunAt",
            schema: "ai",
            table: "PigInsightSnapshots",
            columns: new[] { "InsightId", "RunAt" });

        migrationBuilder.CreateIndex(
            name: "IX_PigProcessMaps_Name",
            schema: "ai",
            table: "PigProcessMaps",
            column: "Name");

        migrationBuilder.CreateIndex(
            name: "IX_PigProcessMaps_ParentVersionId",
            schema: "ai",
            table: "PigProcessMaps",
            column: "ParentVersionId");

        migrationBuilder.CreateIndex(
            name: "IX_PigProcessSteps_NextStepId",
            schema: "ai",
            table: "PigProcessSteps",
            column: "NextStepId");

        migrationBuilder.CreateIndex(
            name: "IX_PigProcessSteps_ProcessMapId_StepOrder",
            schema: "ai",
            table: "PigProcessSteps",
            columns: new[] { "ProcessMapId", "StepOrder" });

        migrationBuilder.CreateIndex(
            name: "IX_PigProcessVariants_ProcessMapId_Fingerprint",
            schema: "ai",
            table: "PigProcessVariants",
            columns: new[] { "ProcessMapId", "Fingerprint" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_PigSLADefinitions_ProcessStepId",
            schema: "ai",
            table: "PigSLADefinitions",
            column: "ProcessStepId",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_PigSystems_Name",
            schema: "ai",
            table: "PigSystems",
            column: "Name",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_ProcessRecommendations_BusinessProcessId_RecommendationKey",
            schema: "ai",
            table: "ProcessRecommendations",
            columns: new[] { "BusinessProcessId", "RecommendationKey" });

        migrationBuilder.CreateIndex(
            name: "ix_processsnapshots_businessprocess_window",
            schema: "ai",
            table: "ProcessSnapshots",
            columns: new[] { "BusinessProcessId", "SourceKind", "WindowFrom", "WindowTo" });

        migrationBuilder.CreateIndex(
            name: "IX_ProcessSnapshots_BusinessProcessId",
            schema: "ai",
            table: "ProcessSnapshots",
            column: "BusinessProcessId");

        migrationBuilder.CreateIndex(
            name: "IX_UnmappedResources_ResolvedAt",
            schema: "ai",
            table: "UnmappedResources",
            column: "ResolvedAt");

        migrationBuilder.CreateIndex(
            name: "IX_UnmappedResources_SourceSystem_SourceContextKey_RawResource",
            schema: "ai",
            table: "UnmappedResources",
            columns: new[] { "SourceSystem", "SourceContextKey", "RawResource" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "ix_watchedtasks_active_nextcheck",
            schema: "ai",
            table: "WatchedTasks",
            column: "NextCheckAt",
            filter: "\"Status\" = 'active'");

        migrationBuilder.CreateIndex(
            name: "IX_WatchedTasks_ConversationId",
            schema: "ai",
            table: "WatchedTasks",
            column: "ConversationId");

        migrationBuilder.CreateIndex(
            name: "ix_watchedtasks_type_externalid",
            schema: "ai",
            table: "WatchedTasks",
            columns: new[] { "TaskType", "ExternalTaskId" },
            unique: true,
            filter: "\"Status\" = 'active'");
    

        // text has no implicit cast to jsonb, so the conversion is spelled out.
        migrationBuilder.Sql("""ALTER TABLE ai."DocFragments" ALTER COLUMN "Meta" TYPE jsonb USING "Meta"::jsonb;""");
    }
}
