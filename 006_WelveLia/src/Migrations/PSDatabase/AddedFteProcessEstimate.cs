/*
 * Adds two tables to the BusinessKit schema: one holding process estimates, each tied to a
 * TaskRecorderProjects row, and one holding system rows that may point at an estimate. Up creates
 * the estimate table first, then the system table that references it, then indexes the two foreign
 * key columns. Identity Ids, cascade delete from project to estimate, and an optional link from
 * system to estimate set the delete and insert rules these rows must follow.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(WelveLia.Infrastructure.Persistence.Context.PSDatabaseContext))]
    [Migration("20230830122806_AddedFteProcessEstimate")]
    public partial class AddedFteProcessEstimate : Migration
    {
        /// <summary>
        /// EF Core runs Up when the database is migrated forward past this migration. The order of
        /// steps matters, because FTEProcessSystem's foreign key can only be created once
        /// FteProcessesEstimate exists.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Id uses identity by default, so PostgreSQL generates a value unless an insert
            // supplies one explicitly. The non-nullable columns get no default here, so every
            // insert must provide them. StepsCount, DecisionsCount, Benefit and Forecast are
            // nullable text rather than numbers.
            migrationBuilder.CreateTable(
                name: "FteProcessesEstimate",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ProjectId = table.Column<Guid>(type: "uuid", nullable: false),
                    Input = table.Column<bool>(type: "boolean", nullable: false),
                    InputAgreed = table.Column<bool>(type: "boolean", nullable: false),
                    InputGrade = table.Column<int>(type: "integer", nullable: false),
                    StepsCount = table.Column<string>(type: "text", nullable: true),
                    DecisionsCount = table.Column<string>(type: "text", nullable: true),
                    EstimateComplexity = table.Column<double>(type: "double precision", nullable: false),
                    Benefit = table.Column<string>(type: "text", nullable: true),
                    TransactionsCount = table.Column<int>(type: "integer", nullable: false),
                    Forecast = table.Column<string>(type: "text", nullable: true),
                    TransactionsIncrease = table.Column<bool>(type: "boolean", nullable: false),
                    DurationWithoutSystemTimeout = table.Column<double>(type: "double precision", nullable: false),
                    DurationSystemTimeout = table.Column<double>(type: "double precision", nullable: false),
                    EmployeesCount = table.Column<int>(type: "integer", nullable: false),
                    AutomationLevel = table.Column<double>(type: "double precision", nullable: false),
                    CasesAutomationLevel = table.Column<double>(type: "double precision", nullable: false),
                    IsSla = table.Column<bool>(type: "boolean", nullable: false),
                    SlaTerm = table.Column<int>(type: "integer", nullable: false),
                    IsNotNewProcess = table.Column<bool>(type: "boolean", nullable: false),
                    AutomationComplexity = table.Column<int>(type: "integer", nullable: false),
                    Fte = table.Column<double>(type: "double precision", nullable: false),
                    CoefficientAutomation = table.Column<int>(type: "integer", nullable: false),
                    ExpertAssessmentAutomation = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // Each estimate row is identified only by its generated integer Id.
                    table.PrimaryKey("PK_FteProcessesEstimate", x => x.Id);
                    // ProjectId is non-nullable, so every estimate must reference an existing
                    // TaskRecorderProjects row. Deleting that project deletes its estimates
                    // through Cascade.
                    table.ForeignKey(
                        name: "FK_FteProcessesEstimate_TaskRecorderProjects_ProjectId",
                        column: x => x.ProjectId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // FteProcessId is nullable, so a system row can be stored without belonging to any
            // estimate.
            migrationBuilder.CreateTable(
                name: "FTEProcessSystem",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: true),
                    ReadyScripts = table.Column<bool>(type: "boolean", nullable: false),
                    TypeInteraction = table.Column<string>(type: "text", nullable: true),
                    TestData = table.Column<bool>(type: "boolean", nullable: false),
                    SystemGrade = table.Column<double>(type: "double precision", nullable: false),
                    FteProcessId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    // System rows are identified by their own generated Id, independent of the
                    // estimate they belong to.
                    table.PrimaryKey("PK_FTEProcessSystem", x => x.Id);
                    // No onDelete is passed, so the constraint takes the builder's NoAction
                    // default. An estimate cannot be deleted while system rows still reference it,
                    // unless those rows are removed or their FteProcessId is cleared first.
                    table.ForeignKey(
                        name: "FK_FTEProcessSystem_FteProcessesEstimate_FteProcessId",
                        column: x => x.FteProcessId,
                        principalSchema: "BusinessKit",
                        principalTable: "FteProcessesEstimate",
                        principalColumn: "Id");
                });

            // PostgreSQL does not index foreign key columns on its own. This index serves lookups
            // of estimates by project and the cascade check when a project is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_FteProcessesEstimate_ProjectId",
                schema: "BusinessKit",
                table: "FteProcessesEstimate",
                column: "ProjectId");

            // Indexes FteProcessId so that finding the systems of an estimate, and checking
            // references when an estimate is deleted, need not scan the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_FTEProcessSystem_FteProcessId",
                schema: "BusinessKit",
                table: "FTEProcessSystem",
                column: "FteProcessId");
        }
    }
}
