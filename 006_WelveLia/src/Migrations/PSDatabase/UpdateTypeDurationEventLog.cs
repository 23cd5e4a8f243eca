/*
 * Widens the BusinessKit EventLog Duration column from a 32-bit integer to a 64-bit bigint, with a
 * Down step that narrows it back. The process_mining_data view reads that column, so each
 * direction drops the view, changes the column type and then recreates the view with the same
 * definition.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240325125406_UpdateTypeDurationEventLog")]
    public partial class UpdateTypeDurationEventLog : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // PostgreSQL refuses to change the type of a column that a view depends on, so the
            // view is dropped before AlterColumn and rebuilt afterwards. IF EXISTS lets this run
            // even when the view is absent.
            migrationBuilder.Sql(@"DROP VIEW IF EXISTS process_mining_data");

            // Widening integer to bigint keeps every existing value, because all 32-bit values fit
            // in 64 bits.
            migrationBuilder.AlterColumn<long>(
                name: "Duration",
                schema: "BusinessKit",
                table: "EventLog",
                type: "bigint",
                nullable: false,
                oldClrType: typeof(int),
                oldType: "integer");

            // LEFT JOINs keep every EventLog row even when it has no case, status or transition
            // metrics; those metric columns are then null. The DISTINCT subquery matches at most
            // one row per status and project, so that join never duplicates an event row.
            migrationBuilder.Sql(@$"	CREATE OR REPLACE VIEW process_mining_data AS
		SELECT
			el.""Id"", el.""CaseId"", el.""StatusName"", el.""ChildStatusName"", el.""DateFrom"", el.""DateTo"", el.""Duration"",
			cm.""IsGoldenPath"", cm.""TimelineId"",
			sm.""ReachCaseCount"", sm.""UnreachCaseCount"", sm.""ReachTransitionCount"", sm.""UnreachTransitionCount"",
			tm.""Period"", tm.""PeriodMinInSeconds"", tm.""PeriodMaxInSeconds"", tm.""IsCycle"",
			el.""ProcessProjectId""
		FROM ""BusinessKit"".""EventLog"" el
		LEFT JOIN ""BusinessKit"".""CaseMetrics"" cm ON (el.""CaseId"" = cm.""CaseId"" AND el.""ProcessProjectId"" = cm.""ProcessProjectId"")
		LEFT JOIN ""BusinessKit"".""StatusMetrics"" sm ON (el.""StatusName"" = sm.""StatusName"" AND el.""ProcessProjectId"" = sm.""ProcessProjectId"")
		LEFT JOIN ""BusinessKit"".""TransitionMetrics"" tm ON (el.""Id"" = tm.""EventLogId"")
		LEFT JOIN (SELECT DISTINCT ""StatusName"", ""ProcessProjectId"" FROM ""BusinessKit"".""StatusToProcessSteps"") stps ON (el.""StatusName"" = stps.""StatusName"" AND el.""ProcessProjectId"" = stps.""ProcessProjectId"")");
        }

        /// <summary>
        /// Restores the integer column and rebuilds the view in the same order as Up.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"DROP VIEW IF EXISTS process_mining_data");

            // Narrowing fails if any stored Duration is outside the 32-bit range, for example
            // 3000000000, which aborts the rollback.
            migrationBuilder.AlterColumn<int>(
                name: "Duration",
                schema: "BusinessKit",
                table: "EventLog",
                type: "integer",
                nullable: false,
                oldClrType: typeof(long),
                oldType: "bigint");

            // Same view definition as in Up, now reading the integer column.
            migrationBuilder.Sql(@$"	CREATE OR REPLACE VIEW process_mining_data AS
		SELECT
			el.""Id"", el.""CaseId"", el.""StatusName"", el.""ChildStatusName"", el.""DateFrom"", el.""DateTo"", el.""Duration"",
			cm.""IsGoldenPath"", cm.""TimelineId"",
			sm.""ReachCaseCount"", sm.""UnreachCaseCount"", sm.""ReachTransitionCount"", sm.""UnreachTransitionCount"",
			tm.""Period"", tm.""PeriodMinInSeconds"", tm.""PeriodMaxInSeconds"", tm.""IsCycle"",
			el.""ProcessProjectId""
		FROM ""BusinessKit"".""EventLog"" el
		LEFT JOIN ""BusinessKit"".""CaseMetrics"" cm ON (el.""CaseId"" = cm.""CaseId"" AND el.""ProcessProjectId"" = cm.""ProcessProjectId"")
		LEFT JOIN ""BusinessKit"".""StatusMetrics"" sm ON (el.""StatusName"" = sm.""StatusName"" AND el.""ProcessProjectId"" = sm.""ProcessProjectId"")
		LEFT JOIN ""BusinessKit"".""TransitionMetrics"" tm ON (el.""Id"" = tm.""EventLogId"")
		LEFT JOIN (SELECT DISTINCT ""StatusName"", ""ProcessProjectId"" FROM ""BusinessKit"".""StatusToProcessSteps"") stps ON (el.""StatusName"" = stps.""StatusName"" AND el.""ProcessProjectId"" = stps.""ProcessProjectId"")");
        }
    }
}
