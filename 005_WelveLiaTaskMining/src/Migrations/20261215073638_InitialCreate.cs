using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace WelveLia.TaskMining.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.EnsureSchema(
                name: "TaskMining");

            migrationBuilder.CreateTable(
                name: "AppliedDays",
                schema: "TaskMining",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    EpochRunId = table.Column<int>(type: "integer", nullable: false),
                    Day = table.Column<DateOnly>(type: "date", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AppliedDays", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ClusterEventTexts",
                schema: "TaskMining",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    RunId = table.Column<int>(type: "integer", nullable: false),
                    ClusterLocalId = table.Column<int>(type: "integer", nullable: false),
                    Text = table.Column<string>(type: "text", nullable: false),
                    Count = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ClusterEventTexts", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ClusterHashCache",
                schema: "TaskMining",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    RunId = table.Column<int>(type: "integer", nullable: false),
                    ClusterLocalId = table.Column<int>(type: "integer", nullable: false),
                    Hash = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ClusterHashCache", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ClusterNameCurations",
                schema: "TaskMining",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    EpochRunId = table.Column<int>(type: "integer", nullable: false),
                    ClusterLocalId = table.Column<int>(type: "integer", nullable: true),
                    IsOrphaned = table.Column<bool>(type: "boolean", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ClusterNameCurations", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Clusters",
                schema: "TaskMining",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    RunId = table.Column<int>(type: "integer", nullable: false),
                    LocalId = table.Column<int>(type: "integer", nullable: false),
                    Size = table.Column<int>(type: "integer", nullable: false),
                    UniqueSize = table.Column<int>(type: "integer", nullable: false),
                    LlmName = table.Column<string>(type: "text", nullable: true),
                    IsMute = table.Column<bool>(type: "boolean", nullable: false),
                    SampleEventTexts = table.Column<string[]>(type: "text[]", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Clusters", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "EpisodeProcesses",
                schema: "TaskMining",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    RunId = table.Column<int>(type: "integer", nullable: false),
                    LocalId = table.Column<int>(type: "integer", nullable: false),
                    Flow = table.Column<string[]>(type: "text[]", nullable: false),
                    LlmName = table.Column<string>(type: "text", nullable: true),
                    Support = table.Column<int>(type: "integer", nullable: false),
                    DistinctDays = table.Column<int>(type: "integer", nullable: false),
                    Coherence = table.Column<double>(type: "double precision", nullable: false),
                    AvgLen = table.Column<double>(type: "double precision", nullable: false),
                    CoreSize = table.Column<int>(type: "integer", nullable: false),
                    ObjectType = table.Column<string>(type: "text", nullable: true),
                    AutomationPotential = table.Column<int>(type: "integer", nullable: false),
                    ExamplesJson = table.Column<string>(type: "jsonb", nullable: true),
                    VariantSequencesJson = table.Column<string>(type: "jsonb", nullable: true),
                    ThemeLocalId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EpisodeProcesses", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ExcludedApplications",
                schema: "TaskMining",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ProcessName = table.Column<string>(type: "text", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExcludedApplications", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Models",
                schema: "TaskMining",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Version = table.Column<string>(type: "text", nullable: false),
                    Artifact = table.Column<byte[]>(type: "bytea", nullable: false),
                    EmbedderDimension = table.Column<int>(type: "integer", nullable: false),
                    EmbedderModel = table.Column<string>(type: "text", nullable: false),
                    ClusterVersion = table.Column<string>(type: "text", nullable: false),
                    PatternLibraryVersion = table.Column<string>(type: "text", nullable: false),
                    RunId = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ApplyErrorCode = table.Column<string>(type: "text", nullable: true),
                    ApplyErrorReason = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Models", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "NamingPromptOverrides",
                schema: "TaskMining",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Key = table.Column<string>(type: "text", nullable: false),
                    Text = table.Column<string>(type: "text", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NamingPromptOverrides", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Operations",
                schema: "TaskMining",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    RunId = table.Column<int>(type: "integer", nullable: false),
                    LocalId = table.Column<int>(type: "integer", nullable: false),
                    Sequence = table.Column<string[]>(type: "text[]", nullable: false),
                    Department = table.Column<string>(type: "text", nullable: true),
                    Support = table.Column<int>(type: "integer", nullable: false),
                    SupportRatio = table.Column<double>(type: "double precision", nullable: false),
                    Length = table.Column<int>(type: "integer", nullable: false),
                    Variants = table.Column<int>(type: "integer", nullable: false),
                    LlmName = table.Column<string>(type: "text", nullable: true),
                    LlmSummary = table.Column<string>(type: "text", nullable: true),
                    VariantSequencesJson = table.Column<string>(type: "jsonb", nullable: true),
                    RepetitionMax = table.Column<int>(type: "integer", nullable: false),
                    RepetitionTotal = table.Column<int>(type: "integer", nullable: false),
                    AvgDurationS = table.Column<double>(type: "double precision", nullable: false),
                    TotalDurationS = table.Column<double>(type: "double precision", nullable: false),
                    OccurrenceCount = table.Column<int>(type: "integer", nullable: false),
                    AutomationPotential = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Operations", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ProcessingStart",
                schema: "TaskMining",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    StartDate = table.Column<DateOnly>(type: "date", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProcessingStart", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ProcessThemes",
                schema: "TaskMining",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    RunId = table.Column<int>(type: "integer", nullable: false),
                    LocalId = table.Column<int>(type: "integer", nullable: false),
                    TopOperations = table.Column<string[]>(type: "text[]", nullable: false),
                    LlmName = table.Column<string>(type: "text", nullable: true),
                    Support = table.Column<int>(type: "integer", nullable: false),
                    DistinctDays = table.Column<int>(type: "integer", nullable: false),
                    Coherence = table.Column<double>(type: "double precision", nullable: false),
                    ObjectType = table.Column<string>(type: "text", nullable: true),
                    TotalDurationS = table.Column<double>(type: "double precision", nullable: false),
                    AutomationPotential = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProcessThemes", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Runs",
                schema: "TaskMining",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Period = table.Column<string>(type: "text", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    Origin = table.Column<int>(type: "integer", nullable: false),
                    ErrorText = table.Column<string>(type: "text", nullable: true),
                    StartedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    FinishedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    BundleVersion = table.Column<string>(type: "text", nullable: true),
                    QualityMetricsJson = table.Column<string>(type: "jsonb", nullable: true),
                    EffectiveParamsJson = table.Column<string>(type: "text", nullable: true),
                    DefaultParamsJson = table.Column<string>(type: "jsonb", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Runs", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "TraceTimes",
                schema: "TaskMining",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    RunId = table.Column<int>(type: "integer", nullable: false),
                    TraceId = table.Column<string>(type: "text", nullable: false),
                    RecorderId = table.Column<int>(type: "integer", nullable: true),
                    Department = table.Column<string>(type: "text", nullable: true),
                    RoutineSeconds = table.Column<double>(type: "float", nullable: false),
                    ActiveSeconds = table.Column<double>(type: "float", nullable: false),
                    TraceDate = table.Column<DateOnly>(type: "date", nullable: true),
                    FirstEventTs = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LastEventTs = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TraceTimes", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "EpisodeProcessOccurrences",
                schema: "TaskMining",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    RunId = table.Column<int>(type: "integer", nullable: false),
                    EpisodeProcessId = table.Column<int>(type: "integer", nullable: false),
                    TraceId = table.Column<string>(type: "text", nullable: false),
                    StartTs = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    EndTs = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EpisodeProcessOccurrences", x => x.Id);
                    table.ForeignKey(
                        name: "FK_EpisodeProcessOccurrences_EpisodeProcesses_EpisodeProcessId",
                        column: x => x.EpisodeProcessId,
                        principalSchema: "TaskMining",
                        principalTable: "EpisodeProcesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "OperationTraces",
                schema: "TaskMining",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    OperationId = table.Column<int>(type: "integer", nullable: false),
                    TraceId = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OperationTraces", x => x.Id);
                    table.ForeignKey(
                        name: "FK_OperationTraces_Operations_OperationId",
                        column: x => x.OperationId,
                        principalSchema: "TaskMining",
                        principalTable: "Operations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "TraceOperations",
                schema: "TaskMining",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    RunId = table.Column<int>(type: "integer", nullable: false),
                    TraceId = table.Column<string>(type: "text", nullable: false),
                    OperationId = table.Column<int>(type: "integer", nullable: false),
                    OccurrenceIndex = table.Column<int>(type: "integer", nullable: false),
                    StartTs = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    EndTs = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    DurationS = table.Column<double>(type: "double precision", nullable: false),
                    App = table.Column<string>(type: "text", nullable: true),
                    Target = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TraceOperations", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TraceOperations_Operations_OperationId",
                        column: x => x.OperationId,
                        principalSchema: "TaskMining",
                        principalTable: "Operations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ProcessThemeOccurrences",
                schema: "TaskMining",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    RunId = table.Column<int>(type: "integer", nullable: false),
                    ProcessThemeId = table.Column<int>(type: "integer", nullable: false),
                    TraceId = table.Column<string>(type: "text", nullable: false),
                    StartTs = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    EndTs = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProcessThemeOccurrences", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ProcessThemeOccurrences_ProcessThemes_ProcessThemeId",
                        column: x => x.ProcessThemeId,
                        principalSchema: "TaskMining",
                        principalTable: "ProcessThemes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "OptimizationHypotheses",
                schema: "TaskMining",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    RunId = table.Column<int>(type: "integer", nullable: false),
                    ProposalJson = table.Column<string>(type: "jsonb", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    SavingsPercent = table.Column<double>(type: "double precision", nullable: true),
                    RejectionReason = table.Column<string>(type: "text", nullable: true),
                    ImplementationDate = table.Column<DateOnly>(type: "date", nullable: true),
                    PeriodFrom = table.Column<DateOnly>(type: "date", nullable: true),
                    PeriodTo = table.Column<DateOnly>(type: "date", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OptimizationHypotheses", x => x.Id);
                    table.ForeignKey(
                        name: "FK_OptimizationHypotheses_Runs_RunId",
                        column: x => x.RunId,
                        principalSchema: "TaskMining",
                        principalTable: "Runs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "RunStages",
                schema: "TaskMining",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    RunId = table.Column<int>(type: "integer", nullable: false),
                    Sequence = table.Column<int>(type: "integer", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    StartedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    FinishedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RunStages", x => x.Id);
                    table.ForeignKey(
                        name: "FK_RunStages_Runs_RunId",
                        column: x => x.RunId,
                        principalSchema: "TaskMining",
                        principalTable: "Runs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_AppliedDays_EpochRunId_Day",
                schema: "TaskMining",
                table: "AppliedDays",
                columns: new[] { "EpochRunId", "Day" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ClusterEventTexts_RunId_ClusterLocalId",
                schema: "TaskMining",
                table: "ClusterEventTexts",
                columns: new[] { "RunId", "ClusterLocalId" });

            migrationBuilder.CreateIndex(
                name: "IX_ClusterHashCache_RunId_Hash",
                schema: "TaskMining",
                table: "ClusterHashCache",
                columns: new[] { "RunId", "Hash" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ClusterNameCurations_EpochRunId",
                schema: "TaskMining",
                table: "ClusterNameCurations",
                column: "EpochRunId");

            migrationBuilder.CreateIndex(
                name: "IX_ClusterNameCurations_EpochRunId_ClusterLocalId",
                schema: "TaskMining",
                table: "ClusterNameCurations",
                columns: new[] { "EpochRunId", "ClusterLocalId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Clusters_RunId",
                schema: "TaskMining",
                table: "Clusters",
                column: "RunId");

            migrationBuilder.CreateIndex(
                name: "IX_EpisodeProcesses_RunId",
                schema: "TaskMining",
                table: "EpisodeProcesses",
                column: "RunId");

            migrationBuilder.CreateIndex(
                name: "IX_EpisodeProcessOccurrences_EpisodeProcessId",
                schema: "TaskMining",
                table: "EpisodeProcessOccurrences",
                column: "EpisodeProcessId");

            migrationBuilder.CreateIndex(
                name: "IX_EpisodeProcessOccurrences_RunId",
                schema: "TaskMining",
                table: "EpisodeProcessOccurrences",
                column: "RunId");

            migrationBuilder.CreateIndex(
                name: "IX_EpisodeProcessOccurrences_RunId_TraceId",
                schema: "TaskMining",
                table: "EpisodeProcessOccurrences",
                columns: new[] { "RunId", "TraceId" });

            migrationBuilder.CreateIndex(
                name: "IX_Models_CreatedAt",
                schema: "TaskMining",
                table: "Models",
                column: "CreatedAt");

            migrationBuilder.CreateIndex(
                name: "IX_NamingPromptOverrides_Key",
                schema: "TaskMining",
                table: "NamingPromptOverrides",
                column: "Key",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Operations_Department",
                schema: "TaskMining",
                table: "Operations",
                column: "Department");

            migrationBuilder.CreateIndex(
                name: "IX_Operations_RunId",
                schema: "TaskMining",
                table: "Operations",
                column: "RunId");

            migrationBuilder.CreateIndex(
                name: "IX_OperationTraces_OperationId",
                schema: "TaskMining",
                table: "OperationTraces",
                column: "OperationId");

            migrationBuilder.CreateIndex(
                name: "IX_OptimizationHypotheses_RunId",
                schema: "TaskMining",
                table: "OptimizationHypotheses",
                column: "RunId");

            migrationBuilder.CreateIndex(
                name: "IX_ProcessThemeOccurrences_ProcessThemeId",
                schema: "TaskMining",
                table: "ProcessThemeOccurrences",
                column: "ProcessThemeId");

            migrationBuilder.CreateIndex(
                name: "IX_ProcessThemeOccurrences_RunId_TraceId",
                schema: "TaskMining",
                table: "ProcessThemeOccurrences",
                columns: new[] { "RunId", "TraceId" });

            migrationBuilder.CreateIndex(
                name: "IX_ProcessThemes_RunId_LocalId",
                schema: "TaskMining",
                table: "ProcessThemes",
                columns: new[] { "RunId", "LocalId" });

            migrationBuilder.CreateIndex(
                name: "IX_RunStages_RunId",
                schema: "TaskMining",
                table: "RunStages",
                column: "RunId");

            migrationBuilder.CreateIndex(
                name: "IX_TraceOperations_OperationId",
                schema: "TaskMining",
                table: "TraceOperations",
                column: "OperationId");

            migrationBuilder.CreateIndex(
                name: "IX_TraceOperations_RunId_TraceId",
                schema: "TaskMining",
                table: "TraceOperations",
                columns: new[] { "RunId", "TraceId" });

            migrationBuilder.CreateIndex(
                name: "IX_TraceTimes_RunId_RecorderId",
                schema: "TaskMining",
                table: "TraceTimes",
                columns: new[] { "RunId", "RecorderId" });

            migrationBuilder.CreateIndex(
                name: "IX_TraceTimes_RunId_TraceId",
                schema: "TaskMining",
                table: "TraceTimes",
                columns: new[] { "RunId", "TraceId" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "AppliedDays",
                schema: "TaskMining");

            migrationBuilder.DropTable(
                name: "ClusterEventTexts",
                schema: "TaskMining");

            migrationBuilder.DropTable(
                name: "ClusterHashCache",
                schema: "TaskMining");

            migrationBuilder.DropTable(
                name: "ClusterNameCurations",
                schema: "TaskMining");

            migrationBuilder.DropTable(
                name: "Clusters",
                schema: "TaskMining");

            migrationBuilder.DropTable(
                name: "EpisodeProcessOccurrences",
                schema: "TaskMining");

            migrationBuilder.DropTable(
                name: "ExcludedApplications",
                schema: "TaskMining");

            migrationBuilder.DropTable(
                name: "Models",
                schema: "TaskMining");

            migrationBuilder.DropTable(
                name: "NamingPromptOverrides",
                schema: "TaskMining");

            migrationBuilder.DropTable(
                name: "OperationTraces",
                schema: "TaskMining");

            migrationBuilder.DropTable(
                name: "OptimizationHypotheses",
                schema: "TaskMining");

            migrationBuilder.DropTable(
                name: "ProcessingStart",
                schema: "TaskMining");

            migrationBuilder.DropTable(
                name: "ProcessThemeOccurrences",
                schema: "TaskMining");

            migrationBuilder.DropTable(
                name: "RunStages",
                schema: "TaskMining");

            migrationBuilder.DropTable(
                name: "TraceOperations",
                schema: "TaskMining");

            migrationBuilder.DropTable(
                name: "TraceTimes",
                schema: "TaskMining");

            migrationBuilder.DropTable(
                name: "EpisodeProcesses",
                schema: "TaskMining");

            migrationBuilder.DropTable(
                name: "ProcessThemes",
                schema: "TaskMining");

            migrationBuilder.DropTable(
                name: "Runs",
                schema: "TaskMining");

            migrationBuilder.DropTable(
                name: "Operations",
                schema: "TaskMining");
        }
    }
}
