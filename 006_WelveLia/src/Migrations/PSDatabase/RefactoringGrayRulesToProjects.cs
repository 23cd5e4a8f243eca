/*
 * Reverts a schema change on PostgreSQL in the "BusinessKit" schema. It drops five tables and the
 * MarkupType column of TaskRecorderProjects, then rebuilds the GrayRecorder tables with their keys
 * and indexes. The order matters: drops run first, then each table is created after every table it
 * references, and all indexes come last. Nothing here copies rows, so dropped data is lost and
 * every rebuilt table starts empty.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class RefactoringGrayRulesToProjects : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The drops run before any creation. If one of these five tables holds a foreign key
            // to a table dropped after it, moving it later in the list would make PostgreSQL
            // refuse that drop while the referencing table still exists.
            migrationBuilder.DropTable(
                name: "TaskRecorderTaskRecorderProject",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "TaskRecorderUniversalRecorderLog",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "UniversalRecorderLogActions",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "UniversalRecorderProcesses",
                schema: "BusinessKit");

            // UniversalRecorderLogs is dropped last of the five. Any table that still pointed at
            // it would have to be gone first.
            migrationBuilder.DropTable(
                name: "UniversalRecorderLogs",
                schema: "BusinessKit");

            // The column's values are discarded, not moved. GrayRecorderRules below gets its own
            // MarkupType column, and it starts with no rows.
            migrationBuilder.DropColumn(
                name: "MarkupType",
                schema: "BusinessKit",
                table: "TaskRecorderProjects");

            // GrayRecorderRules is created first because logs, processes and both rule link tables
            // reference its Id; creating a dependent before it would fail on the missing principal
            // table. AutoCalculatingParamsEnabled becomes true when an insert omits it. No other
            // non-null column here has a default, so inserts must supply them.
            migrationBuilder.CreateTable(
                name: "GrayRecorderRules",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AutoCalculatingParamsEnabled = table.Column<bool>(type: "boolean", nullable: false, defaultValue: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreationId = table.Column<Guid>(type: "uuid", nullable: true),
                    DeletedBy = table.Column<Guid>(type: "uuid", nullable: true),
                    DeletedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    EventsCount = table.Column<int>(type: "integer", nullable: false),
                    FoundProcessesCount = table.Column<int>(type: "integer", nullable: false),
                    LastModifiedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    LastModifiedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LogsCount = table.Column<int>(type: "integer", nullable: false),
                    MarkedActionsCount = table.Column<int>(type: "integer", nullable: false),
                    MarkedEventsCount = table.Column<int>(type: "integer", nullable: false),
                    MarkupType = table.Column<int>(type: "integer", nullable: false),
                    MaxClusterSize = table.Column<int>(type: "integer", nullable: false),
                    MaxGap = table.Column<int>(type: "integer", nullable: false),
                    MinClusterSize = table.Column<int>(type: "integer", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true),
                    State = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // The uuid key has no default value in this definition, so each insert must
                    // supply its own Id.
                    table.PrimaryKey("PK_GrayRecorderRules", x => x.Id);
                });

            // Logs come second. They depend only on rules, and both the processes table and the
            // log–recorder link table depend on them.
            migrationBuilder.CreateTable(
                name: "GrayRecorderLogs",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    EventsCount = table.Column<int>(type: "integer", nullable: false),
                    GrayRecorderRuleId = table.Column<Guid>(type: "uuid", nullable: true),
                    LogDuration = table.Column<TimeSpan>(type: "interval", nullable: false),
                    MarkedActionsCount = table.Column<int>(type: "integer", nullable: false),
                    MarkedEventsCount = table.Column<int>(type: "integer", nullable: false),
                    ProcessesFoundCount = table.Column<int>(type: "integer", nullable: false),
                    SourceRecordId = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // The single-column key on Id is separate from the optional rule reference
                    // defined next.
                    table.PrimaryKey("PK_GrayRecorderLogs", x => x.Id);
                    // GrayRecorderRuleId is nullable, so a log may exist without any rule. This
                    // key sets no onDelete, unlike the link-table keys.
                    table.ForeignKey(
                        name: "FK_GrayRecorderLogs_GrayRecorderRules_GrayRecorderRuleId",
                        column: x => x.GrayRecorderRuleId,
                        principalSchema: "BusinessKit",
                        principalTable: "GrayRecorderRules",
                        principalColumn: "Id");
                });

            // Must come after GrayRecorderRules, which it references. TaskRecorders must already
            // exist.
            migrationBuilder.CreateTable(
                name: "GrayRecorderRuleTaskRecorder",
                schema: "BusinessKit",
                columns: table => new
                {
                    GrayRecorderRuleId = table.Column<Guid>(type: "uuid", nullable: false),
                    RecordersId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key lets each rule–recorder pair appear once. Because
                    // GrayRecorderRuleId leads it, lookups by rule can use this key's index, while
                    // lookups by recorder need the separate RecordersId index created near the
                    // end.
                    table.PrimaryKey("PK_GrayRecorderRuleTaskRecorder", x => new { x.GrayRecorderRuleId, x.RecordersId });
                    // The key name ends in "~" because EF Core cut it to fit PostgreSQL's
                    // 63-character identifier limit. Deleting a rule removes only its link rows
                    // here, not the recorders.
                    table.ForeignKey(
                        name: "FK_GrayRecorderRuleTaskRecorder_GrayRecorderRules_GrayRecorder~",
                        column: x => x.GrayRecorderRuleId,
                        principalSchema: "BusinessKit",
                        principalTable: "GrayRecorderRules",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // RecordersId is an integer to match the integer Id of TaskRecorders, while
                    // the rule side is a uuid. Deleting a recorder removes only its link rows.
                    table.ForeignKey(
                        name: "FK_GrayRecorderRuleTaskRecorder_TaskRecorders_RecordersId",
                        column: x => x.RecordersId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Like the table above, it must come after GrayRecorderRules. TaskRecorderProjects
            // must already exist.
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
                    // The pattern matches the rule–recorder table, but both sides are uuid. Each
                    // rule–project pair can appear once, and lookups by project rely on the
                    // ProjectsId index created later.
                    table.PrimaryKey("PK_GrayRecorderRuleTaskRecorderProject", x => new { x.GrayRecorderRuleId, x.ProjectsId });
                    // Deleting a rule removes its rows here, while its projects stay.
                    table.ForeignKey(
                        name: "FK_GrayRecorderRuleTaskRecorderProject_GrayRecorderRules_GrayR~",
                        column: x => x.GrayRecorderRuleId,
                        principalSchema: "BusinessKit",
                        principalTable: "GrayRecorderRules",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a project removes only its link rows, not the rules it was linked
                    // to.
                    table.ForeignKey(
                        name: "FK_GrayRecorderRuleTaskRecorderProject_TaskRecorderProjects_Pr~",
                        column: x => x.ProjectsId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Must come after GrayRecorderLogs. RecordersId is integer, while the log side is uuid.
            migrationBuilder.CreateTable(
                name: "GrayRecorderLogTaskRecorder",
                schema: "BusinessKit",
                columns: table => new
                {
                    GrayRecorderLogId = table.Column<Guid>(type: "uuid", nullable: false),
                    RecordersId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // Example: a log L linked to recorders 3 and 7 gives the rows (L, 3) and (L,
                    // 7). Inserting (L, 3) again violates this key.
                    table.PrimaryKey("PK_GrayRecorderLogTaskRecorder", x => new { x.GrayRecorderLogId, x.RecordersId });
                    // Deleting a log removes its recorder links here, but the recorders themselves
                    // remain.
                    table.ForeignKey(
                        name: "FK_GrayRecorderLogTaskRecorder_GrayRecorderLogs_GrayRecorderLo~",
                        column: x => x.GrayRecorderLogId,
                        principalSchema: "BusinessKit",
                        principalTable: "GrayRecorderLogs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a recorder removes its log links, the same way it does in the
                    // rule–recorder table.
                    table.ForeignKey(
                        name: "FK_GrayRecorderLogTaskRecorder_TaskRecorders_RecordersId",
                        column: x => x.RecordersId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Processes come after logs, rules, recorders and projects, which they all reference.
            // All four foreign key columns are nullable, so a process may point at any of them or
            // none. SourceGrayLogId is a plain integer with no key, so the database does not check
            // it against any table.
            migrationBuilder.CreateTable(
                name: "GrayRecorderProcesses",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GrayRecorderLogId = table.Column<Guid>(type: "uuid", nullable: true),
                    TaskRecorderId = table.Column<int>(type: "integer", nullable: true),
                    TaskRecorderProjectId = table.Column<Guid>(type: "uuid", nullable: true),
                    DurationInSeconds = table.Column<int>(type: "integer", nullable: false),
                    GrayRecorderRuleId = table.Column<Guid>(type: "uuid", nullable: true),
                    Name = table.Column<string>(type: "text", nullable: true),
                    Probability = table.Column<int>(type: "integer", nullable: false),
                    SourceGrayLogId = table.Column<int>(type: "integer", nullable: false),
                    TransitionSystemCount = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // This key must exist before GrayRecorderLogActions is created, because that
                    // table's non-null process column references it.
                    table.PrimaryKey("PK_GrayRecorderProcesses", x => x.Id);
                    // A null GrayRecorderLogId passes this key, since PostgreSQL checks a foreign
                    // key only when the column has a value.
                    table.ForeignKey(
                        name: "FK_GrayRecorderProcesses_GrayRecorderLogs_GrayRecorderLogId",
                        column: x => x.GrayRecorderLogId,
                        principalSchema: "BusinessKit",
                        principalTable: "GrayRecorderLogs",
                        principalColumn: "Id");
                    // This is the second key from processes to rules. The other one goes through
                    // GrayRecorderLogs.
                    table.ForeignKey(
                        name: "FK_GrayRecorderProcesses_GrayRecorderRules_GrayRecorderRuleId",
                        column: x => x.GrayRecorderRuleId,
                        principalSchema: "BusinessKit",
                        principalTable: "GrayRecorderRules",
                        principalColumn: "Id");
                    // The project reference is a uuid, matching the uuid Id that the rule–project
                    // link table also points at.
                    table.ForeignKey(
                        name: "FK_GrayRecorderProcesses_TaskRecorderProjects_TaskRecorderProj~",
                        column: x => x.TaskRecorderProjectId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjects",
                        principalColumn: "Id");
                    // The recorder reference is an integer, matching the integer TaskRecorders Id
                    // used by both recorder link tables.
                    table.ForeignKey(
                        name: "FK_GrayRecorderProcesses_TaskRecorders_TaskRecorderId",
                        column: x => x.TaskRecorderId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorders",
                        principalColumn: "Id");
                });

            // Actions are created last because they depend on processes. GrayRecorderProcessId is
            // non-null, so every action row must name an existing process.
            migrationBuilder.CreateTable(
                name: "GrayRecorderLogActions",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GrayRecorderProcessId = table.Column<Guid>(type: "uuid", nullable: false),
                    EndEventTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    EventsCount = table.Column<int>(type: "integer", nullable: false),
                    IsNotMatchProjectAction = table.Column<bool>(type: "boolean", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true),
                    SourceGrayLogId = table.Column<int>(type: "integer", nullable: false),
                    StartEventTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Like the other uuid keys here, Id has no default, so the caller supplies it.
                    table.PrimaryKey("PK_GrayRecorderLogActions", x => x.Id);
                    // Outside the link tables, this is the only cascading key in the method. Deleting
                    // a process removes its actions. Deleting a rule, log, recorder or project that is
                    // still referenced outside the link tables fails instead.
                    table.ForeignKey(
                        name: "FK_GrayRecorderLogActions_GrayRecorderProcesses_GrayRecorderPr~",
                        column: x => x.GrayRecorderProcessId,
                        principalSchema: "BusinessKit",
                        principalTable: "GrayRecorderProcesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes are created only after every table exists. PostgreSQL does not index foreign
            // key columns by itself, so each index below covers a key column that does not lead a
            // primary key. This one serves the cascade from a deleted process to its actions.
            migrationBuilder.CreateIndex(
                name: "IX_GrayRecorderLogActions_GrayRecorderProcessId",
                schema: "BusinessKit",
                table: "GrayRecorderLogActions",
                column: "GrayRecorderProcessId");

            // This index finds the logs of a rule and lets PostgreSQL check a rule delete against
            // logs without scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_GrayRecorderLogs_GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "GrayRecorderLogs",
                column: "GrayRecorderRuleId");

            // RecordersId is the second column of its composite key, so the key's index does not
            // serve lookups by recorder alone.
            migrationBuilder.CreateIndex(
                name: "IX_GrayRecorderLogTaskRecorder_RecordersId",
                schema: "BusinessKit",
                table: "GrayRecorderLogTaskRecorder",
                column: "RecordersId");

            // This and the next three indexes cover the four optional references from processes,
            // one index per column.
            migrationBuilder.CreateIndex(
                name: "IX_GrayRecorderProcesses_GrayRecorderLogId",
                schema: "BusinessKit",
                table: "GrayRecorderProcesses",
                column: "GrayRecorderLogId");

            // This index serves lookups of processes by rule and checks when a rule is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_GrayRecorderProcesses_GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "GrayRecorderProcesses",
                column: "GrayRecorderRuleId");

            // This index serves lookups of processes by recorder and checks when a recorder is
            // deleted.
            migrationBuilder.CreateIndex(
                name: "IX_GrayRecorderProcesses_TaskRecorderId",
                schema: "BusinessKit",
                table: "GrayRecorderProcesses",
                column: "TaskRecorderId");

            // This index serves lookups of processes by project and checks when a project is
            // deleted.
            migrationBuilder.CreateIndex(
                name: "IX_GrayRecorderProcesses_TaskRecorderProjectId",
                schema: "BusinessKit",
                table: "GrayRecorderProcesses",
                column: "TaskRecorderProjectId");

            // Like the log-link index, it covers the non-leading RecordersId so that a recorder's
            // delete cascade can find its rule links.
            migrationBuilder.CreateIndex(
                name: "IX_GrayRecorderRuleTaskRecorder_RecordersId",
                schema: "BusinessKit",
                table: "GrayRecorderRuleTaskRecorder",
                column: "RecordersId");

            // ProjectsId is the non-leading column of its composite key, so this index serves the
            // cascade when a project is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_GrayRecorderRuleTaskRecorderProject_ProjectsId",
                schema: "BusinessKit",
                table: "GrayRecorderRuleTaskRecorderProject",
                column: "ProjectsId");
        }
    }
}
