/*
 * Rolls back an EF Core schema step. Down drops a series of tables, every one of them in the ai
 * schema, and then turns the DocFragments.Meta column from jsonb back into text. MigrationBuilder
 * only records these operations. EF Core turns them into SQL and runs them in the order listed
 * when this migration is reverted, so the sequence of calls here is the sequence the database
 * sees.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace WelveLia.AI.Migrations
{
    /// <inheritdoc />
    public partial class ConsolidatePmAiEngineSchema : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each drop removes the table with all its rows, indexes and constraints. Once Down
            // has run, that data is gone, so reverting and reapplying this migration leaves these
            // tables empty.
            migrationBuilder.DropTable(
                name: "ActionOutcomes",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "ActivityMappings",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "AgentRunAuditEntries",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "AiTokenBudget",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "AiTokenUsage",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "AnalysisSnapshots",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "BusinessProcessEventTypes",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "BusinessProcessKpiTargets",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "BusinessProcessObservabilityLogs",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "CalibratedThresholds",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "ChatAttachments",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "ClientContext",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "ComparisonRuleAlerts",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "ComparisonRules",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "ComparisonSnapshots",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "ConformanceCheckResults",
                schema: "ai");

            // Unlike its neighbours, this name is in snake case. EF Core quotes identifiers for
            // PostgreSQL, so the string has to match the table name exactly as it exists in the
            // database, including case, or the drop will not find it.
            migrationBuilder.DropTable(
                name: "dfg_narration_headlines",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "DiscoveryPipelineRuns",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "EmployeeExternalIdentities",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "EntityEmbeddings",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "IngestionEvents",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "InsightFeedbacks",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "NotificationChannels",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "ObjectTypeDefinitions",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "PersonalMemory",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "PigActionRequests",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "PigActors",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "PigAnomalies",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "PigBusinessRules",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "PigCases",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "PigDirectiveExecutions",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "PigDriftReports",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "PigInsightSnapshots",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "PigSLADefinitions",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "PigSystems",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "EvvivioUserEmployeeLinks",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "ProcessRecommendations",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "UnmappedResources",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "WatchedTasks",
                schema: "ai");

            // From here on the list includes tables such as CanonicalActivities, AgentSessions,
            // ComparisonContexts and BusinessProcesses. PostgreSQL refuses to drop a table that
            // another table still references through a foreign key, unless CASCADE is used. Any
            // table others point at must therefore come after them in this list, and moving a drop
            // earlier can make the rollback fail partway.
            migrationBuilder.DropTable(
                name: "CanonicalActivities",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "AgentSessions",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "ComparisonContexts",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "ProcessSnapshots",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "IngestionJobs",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "PigProcessVariants",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "PigDirectives",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "PigInsights",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "PigProcessSteps",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "OperatorConnections",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "BusinessProcesses",
                schema: "ai");

            // PigProcessMaps is the last table dropped. By this point every other Pig table above
            // has already been removed.
            migrationBuilder.DropTable(
                name: "PigProcessMaps",
                schema: "ai");

            // Converts Meta from jsonb back to text. PostgreSQL casts jsonb to text by printing
            // the stored JSON, so values survive, but in the normalized form jsonb kept: for
            // example, whitespace and key order come back as jsonb stored them rather than as
            // first written. nullable: false keeps the column NOT NULL, so every row must still
            // hold a value.
            migrationBuilder.AlterColumn<string>(
                name: "Meta",
                schema: "ai",
                table: "DocFragments",
                type: "text",
                nullable: false,
                oldClrType: typeof(string),
                oldType: "jsonb");
        }
    }
}
