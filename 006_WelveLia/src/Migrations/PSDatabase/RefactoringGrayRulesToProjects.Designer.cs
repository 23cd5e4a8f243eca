using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20251008081857_RefactoringGrayRulesToProjects")]
    public partial class RefactoringGrayRulesToProjects : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "TaskRecorderTaskRecorderProject",
                schema: "BusinessKit",
                columns: table => new
                {
                    TaskRecorderProjectId = table.Column<Guid>(type: "uuid", nullable: false),
                    UniversalRecordersId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskRecorderTaskRecorderProject", x => new { x.TaskRecorderProjectId, x.UniversalRecordersId });
                    table.ForeignKey(
                        name: "FK_TaskRecorderTaskRecorderProject_TaskRecorderProjects_TaskRe~",
                        column: x => x.TaskRecorderProjectId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_TaskRecorderTaskRecorderProject_TaskRecorders_UniversalReco~",
                        column: x => x.UniversalRecordersId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.Sql(@"INSERT INTO ""BusinessKit"".""TaskRecorderTaskRecorderProject"" (""TaskRecorderProjectId"", ""UniversalRecordersId"")
SELECT DISTINCT
   rp.""ProjectsId"",
   rr.""RecordersId""
FROM ""BusinessKit"".""GrayRecorderRuleTaskRecorderProject"" as rp
JOIN ""BusinessKit"".""GrayRecorderRuleTaskRecorder"" as rr ON rp.""GrayRecorderRuleId"" = rr.""GrayRecorderRuleId""");

            migrationBuilder.AddColumn<int>(
                name: "MarkupType",
                schema: "BusinessKit",
                table: "TaskRecorderProjects",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.CreateTable(
                name: "UniversalRecorderLogs",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LogDuration = table.Column<TimeSpan>(type: "interval", nullable: false),
                    SourceRecordId = table.Column<int>(type: "integer", nullable: false),
                    ProjectId = table.Column<Guid>(type: "uuid", nullable: true),
                    MarkedActionsCount = table.Column<int>(type: "integer", nullable: false),
                    EventsCount = table.Column<int>(type: "integer", nullable: false),
                    MarkedEventsCount = table.Column<int>(type: "integer", nullable: false),
                    ProcessesFoundCount = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UniversalRecorderLogs", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UniversalRecorderLogs_TaskRecorderProjects_ProjectId",
                        column: x => x.ProjectId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjects",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "TaskRecorderUniversalRecorderLog",
                schema: "BusinessKit",
                columns: table => new
                {
                    RecordersId = table.Column<int>(type: "integer", nullable: false),
                    UniversalRecorderLogId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskRecorderUniversalRecorderLog", x => new { x.RecordersId, x.UniversalRecorderLogId });
                    table.ForeignKey(
                        name: "FK_TaskRecorderUniversalRecorderLog_TaskRecorders_RecordersId",
                        column: x => x.RecordersId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_TaskRecorderUniversalRecorderLog_UniversalRecorderLogs_Univ~",
                        column: x => x.UniversalRecorderLogId,
                        principalSchema: "BusinessKit",
                        principalTable: "UniversalRecorderLogs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "UniversalRecorderProcesses",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true),
                    Probability = table.Column<int>(type: "integer", nullable: false),
                    TaskRecorderId = table.Column<int>(type: "integer", nullable: true),
                    UniversalLogId = table.Column<Guid>(type: "uuid", nullable: true),
                    SourceLogId = table.Column<int>(type: "integer", nullable: false),
                    TaskRecorderProjectId = table.Column<Guid>(type: "uuid", nullable: true),
                    DurationInSeconds = table.Column<int>(type: "integer", nullable: false),
                    SystemsCount = table.Column<int>(type: "integer", nullable: false),
                    TransitionSystemCount = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UniversalRecorderProcesses", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UniversalRecorderProcesses_TaskRecorderProjects_TaskRecorde~",
                        column: x => x.TaskRecorderProjectId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjects",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_UniversalRecorderProcesses_TaskRecorders_TaskRecorderId",
                        column: x => x.TaskRecorderId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorders",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_UniversalRecorderProcesses_UniversalRecorderLogs_UniversalL~",
                        column: x => x.UniversalLogId,
                        principalSchema: "BusinessKit",
                        principalTable: "UniversalRecorderLogs",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "UniversalRecorderLogActions",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true),
                    StartEventTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    EndEventTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    EventsCount = table.Column<int>(type: "integer", nullable: false),
                    GrayRecorderProcessId = table.Column<Guid>(type: "uuid", nullable: false),
                    UniversalRecorderProcessId = table.Column<Guid>(type: "uuid", nullable: true),
                    SourceLogId = table.Column<int>(type: "integer", nullable: false),
                    IsNotMatchProjectAction = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UniversalRecorderLogActions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UniversalRecorderLogActions_UniversalRecorderProcesses_Univ~",
                        column: x => x.UniversalRecorderProcessId,
                        principalSchema: "BusinessKit",
                        principalTable: "UniversalRecorderProcesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderTaskRecorderProject_UniversalRecordersId",
                schema: "BusinessKit",
                table: "TaskRecorderTaskRecorderProject",
                column: "UniversalRecordersId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderUniversalRecorderLog_UniversalRecorderLogId",
                schema: "BusinessKit",
                table: "TaskRecorderUniversalRecorderLog",
                column: "UniversalRecorderLogId");

            migrationBuilder.CreateIndex(
                name: "IX_UniversalRecorderLogActions_UniversalRecorderProcessId",
                schema: "BusinessKit",
                table: "UniversalRecorderLogActions",
                column: "UniversalRecorderProcessId");

            migrationBuilder.CreateIndex(
                name: "IX_UniversalRecorderLogs_ProjectId",
                schema: "BusinessKit",
                table: "UniversalRecorderLogs",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_UniversalRecorderProcesses_TaskRecorderId",
                schema: "BusinessKit",
                table: "UniversalRecorderProcesses",
                column: "TaskRecorderId");

            migrationBuilder.CreateIndex(
                name: "IX_UniversalRecorderProcesses_TaskRecorderProjectId",
                schema: "BusinessKit",
                table: "UniversalRecorderProcesses",
                column: "TaskRecorderProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_UniversalRecorderProcesses_UniversalLogId",
                schema: "BusinessKit",
                table: "UniversalRecorderProcesses",
                column: "UniversalLogId");

            migrationBuilder.Sql(@"DO $$
BEGIN
    IF EXISTS (
        SELECT 1
        FROM information_schema.views
        WHERE table_schema = 'BusinessKit'
        AND   table_name = 'GrayRecorderProcessViewNewArh'
    ) THEN
        DROP VIEW ""BusinessKit"".""GrayRecorderProcessViewNewArh"" CASCADE;
        CREATE OR REPLACE VIEW ""BusinessKit"".""GrayRecorderProcessViewNewArh""
         AS
         SELECT trp.""Name"" AS ""Имя проекта"",
            urp.""TaskRecorderProjectId"" AS ""ID проекта"",
            tr.""Id"" AS ""Код монитора"",
            tr.""Name"" AS ""Имя монитора"",
            tr.""Department"" AS ""Департамент"",
            urp.""Name"" AS ""Имя процесса"",
            urp.""DurationInSeconds"" AS ""Время процесса в сек"",
            urp.""Probability"" AS ""Вероятность"",
            urla.""Name"" AS ""Имя действия"",
            urla.""EventsCount"" AS ""кол-во событий в действии"",
            EXTRACT(epoch FROM urla.""EndEventTime"" - urla.""StartEventTime"") AS ""Время действия (сек)"",
            url.""CreatedAt"" AS ""Дата записи"",
            url.""LogDuration"" AS ""Время записи"",
            url.""MarkedActionsCount"" AS ""Количество действий""
           FROM ""BusinessKit"".""UniversalRecorderLogActions"" urla
             JOIN ""BusinessKit"".""UniversalRecorderProcesses"" urp ON urla.""UniversalRecorderProcessId"" = urp.""Id""
             JOIN ""BusinessKit"".""TaskRecorders"" tr ON urp.""TaskRecorderId"" = tr.""Id""
             JOIN ""BusinessKit"".""UniversalRecorderLogs"" url ON urp.""UniversalLogId"" = url.""Id""
             JOIN ""BusinessKit"".""TaskRecorderProjects"" trp ON urp.""TaskRecorderProjectId"" = trp.""Id"";
            
        CREATE OR REPLACE VIEW ""BusinessKit"".process_view
         AS
         SELECT grpv.""Имя проекта"",
            grpv.""ID проекта"",
            grpv.""Код монитора"",
            grpv.""Имя монитора"",
            grpv.""Департамент"",
            grpv.""Имя процесса"",
            grpv.""Время процесса в сек"",
            grpv.""Вероятность"",
            grpv.""Имя действия"",
            grpv.""кол-во событий в действии"",
            grpv.""Время действия (сек)"",
            grpv.""Дата записи"",
            grpv.""Время записи"",
            grpv.""Количество действий"",
            pfev.""Название"",
            pfev.""Дата создания"",
            pfev.""ПШЕ после автоматизации"",
            pfev.""Сложность автоматизации"",
            pfev.""Категория сложности автоматизаци"",
            pfev.""Кол-во шагов"",
            pfev.""Кол-во условий""
           FROM ""BusinessKit"".""GrayRecorderProcessViewNewArh"" grpv
             LEFT JOIN ""BusinessKit"".""ProcessFteEstimateView"" pfev ON grpv.""ID проекта"" = pfev.""ID проекта"";
    END IF;
END $$;");

            // The recorder logs, their recorder links, processes and actions move to the new tables
            // with their Ids, before the old tables are dropped. A log takes its rule's project when
            // the rule is linked to exactly one; otherwise its ProjectId stays NULL.
            migrationBuilder.Sql(@"INSERT INTO ""BusinessKit"".""UniversalRecorderLogs"" (""Id"", ""Status"", ""CreatedAt"", ""LogDuration"", ""SourceRecordId"", ""ProjectId"", ""MarkedActionsCount"", ""EventsCount"", ""MarkedEventsCount"", ""ProcessesFoundCount"")
SELECT l.""Id"", l.""Status"", l.""CreatedAt"", l.""LogDuration"", l.""SourceRecordId"",
   (SELECT (array_agg(rp.""ProjectsId""))[1]
    FROM ""BusinessKit"".""GrayRecorderRuleTaskRecorderProject"" as rp
    WHERE rp.""GrayRecorderRuleId"" = l.""GrayRecorderRuleId""
    HAVING COUNT(*) = 1),
   l.""MarkedActionsCount"", l.""EventsCount"", l.""MarkedEventsCount"", l.""ProcessesFoundCount""
FROM ""BusinessKit"".""GrayRecorderLogs"" as l;

INSERT INTO ""BusinessKit"".""TaskRecorderUniversalRecorderLog"" (""RecordersId"", ""UniversalRecorderLogId"")
SELECT lr.""RecordersId"", lr.""GrayRecorderLogId""
FROM ""BusinessKit"".""GrayRecorderLogTaskRecorder"" as lr;

INSERT INTO ""BusinessKit"".""UniversalRecorderProcesses"" (""Id"", ""Name"", ""Probability"", ""TaskRecorderId"", ""UniversalLogId"", ""SourceLogId"", ""TaskRecorderProjectId"", ""DurationInSeconds"", ""SystemsCount"", ""TransitionSystemCount"")
SELECT p.""Id"", p.""Name"", p.""Probability"", p.""TaskRecorderId"", p.""GrayRecorderLogId"", p.""SourceGrayLogId"", p.""TaskRecorderProjectId"", p.""DurationInSeconds"", p.""SystemsCount"", p.""TransitionSystemCount""
FROM ""BusinessKit"".""GrayRecorderProcesses"" as p;

INSERT INTO ""BusinessKit"".""UniversalRecorderLogActions"" (""Id"", ""Name"", ""StartEventTime"", ""EndEventTime"", ""EventsCount"", ""GrayRecorderProcessId"", ""UniversalRecorderProcessId"", ""SourceLogId"", ""IsNotMatchProjectAction"")
SELECT a.""Id"", a.""Name"", a.""StartEventTime"", a.""EndEventTime"", a.""EventsCount"", a.""GrayRecorderProcessId"", a.""GrayRecorderProcessId"", a.""SourceGrayLogId"", a.""IsNotMatchProjectAction""
FROM ""BusinessKit"".""GrayRecorderLogActions"" as a;");

            migrationBuilder.DropTable(
                name: "GrayRecorderLogActions",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "GrayRecorderLogTaskRecorder",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "GrayRecorderRuleTaskRecorder",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "GrayRecorderRuleTaskRecorderProject",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "GrayRecorderProcesses",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "GrayRecorderLogs",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "GrayRecorderRules",
                schema: "BusinessKit");
        }
    }
}
