#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20251008081857_RefactoringGrayRulesToProjects")]
    public partial class RefactoringGrayRulesToProjects : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Links projects to recorders; each row pairs one TaskRecorderProjects Id with one
            // TaskRecorders Id.
            migrationBuilder.CreateTable(
                name: "TaskRecorderTaskRecorderProject",
                schema: "BusinessKit",
                columns: table => new
                {
                    TaskRecorderProjectId = table.Column<Guid>(type: "uuid", nullable: false),
                    UniversalRecordersId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key rejects a second row with the same project and recorder
                    // pair. Its index leads with the project column, so lookups by project alone
                    // can use it.
                    table.PrimaryKey("PK_TaskRecorderTaskRecorderProject", x => new { x.TaskRecorderProjectId, x.UniversalRecordersId });
                    // The trailing ~ marks a name cut to 63 characters to fit the PostgreSQL
                    // identifier limit. For example, the prefix plus "TaskRe" reaches 62
                    // characters, and the ~ makes 63. Cascade means deleting a project deletes
                    // only its link rows, not the linked recorders.
                    table.ForeignKey(
                        name: "FK_TaskRecorderTaskRecorderProject_TaskRecorderProjects_TaskRe~",
                        column: x => x.TaskRecorderProjectId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a recorder removes its link rows here, so no row can point at a
                    // missing recorder.
                    table.ForeignKey(
                        name: "FK_TaskRecorderTaskRecorderProject_TaskRecorders_UniversalReco~",
                        column: x => x.UniversalRecordersId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Links task recorders to universal recorder log entries, with one row for each
            // recorder and log pair.
            migrationBuilder.CreateTable(
                name: "TaskRecorderUniversalRecorderLog",
                schema: "BusinessKit",
                columns: table => new
                {
                    RecordersId = table.Column<Guid>(type: "uuid", nullable: false),
                    UniversalRecorderLogId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // The key leads with the recorder column, so a search by log Id alone cannot
                    // use this key's ordering.
                    table.PrimaryKey("PK_TaskRecorderUniversalRecorderLog", x => new { x.RecordersId, x.UniversalRecorderLogId });
                    table.ForeignKey(
                        name: "FK_TaskRecorderUniversalRecorderLog_TaskRecorders_RecordersId",
                        column: x => x.RecordersId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a log entry cascades to remove only its link rows.
                    table.ForeignKey(
                        name: "FK_TaskRecorderUniversalRecorderLog_UniversalRecorderLogs_Univ~",
                        column: x => x.UniversalRecorderLogId,
                        principalSchema: "BusinessKit",
                        principalTable: "UniversalRecorderLogs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Attaches gray recorder rules to individual task recorders.
            migrationBuilder.CreateTable(
                name: "GrayRecorderRuleTaskRecorder",
                schema: "BusinessKit",
                columns: table => new
                {
                    GrayRecorderRuleId = table.Column<Guid>(type: "uuid", nullable: false),
                    RecordersId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // A rule can list a recorder at most once.
                    table.PrimaryKey("PK_GrayRecorderRuleTaskRecorder", x => new { x.GrayRecorderRuleId, x.RecordersId });
                    // Deleting a GrayRecorderRules row clears its rows here and also in the
                    // rule-to-project table below, because both use cascade.
                    table.ForeignKey(
                        name: "FK_GrayRecorderRuleTaskRecorder_GrayRecorderRules_GrayRecorder~",
                        column: x => x.GrayRecorderRuleId,
                        principalSchema: "BusinessKit",
                        principalTable: "GrayRecorderRules",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_GrayRecorderRuleTaskRecorder_TaskRecorders_RecordersId",
                        column: x => x.RecordersId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Attaches gray recorder rules to whole task recorder projects, alongside the
            // per-recorder links above.
            migrationBuilder.CreateTable(
                name: "GrayRecorderRuleTaskRecorderProject",
                schema: "BusinessKit",
                columns: table => new
                {
                    GrayRecorderRuleId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProjectsId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // The same rule and project pair cannot be stored twice.
                    table.PrimaryKey("PK_GrayRecorderRuleTaskRecorderProject", x => new { x.GrayRecorderRuleId, x.ProjectsId });
                    table.ForeignKey(
                        name: "FK_GrayRecorderRuleTaskRecorderProject_GrayRecorderRules_GrayR~",
                        column: x => x.GrayRecorderRuleId,
                        principalSchema: "BusinessKit",
                        principalTable: "GrayRecorderRules",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a project removes its rule links. The rules themselves stay,
                    // because only link rows are dependents here.
                    table.ForeignKey(
                        name: "FK_GrayRecorderRuleTaskRecorderProject_TaskRecorderProjects_Pr~",
                        column: x => x.ProjectsId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
