/*
 * Entity Framework Core migration for PSDatabaseContext that rebuilds the PostgreSQL view
 * process_mining_data. Both directions run raw SQL that drops and recreates the view. Up adds
 * calendar columns derived from each event's DateFrom. Down restores the earlier column list
 * without them.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240528134159_ChangeViewForPmData")]
    public partial class ChangeViewForPmData : Migration
    {
        /// <summary>
        /// The view keeps every EventLog row, because each join is a LEFT JOIN; case, status and
        /// transition metric columns come back NULL where no matching row exists for the same case,
        /// status or project.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The view is dropped before it is recreated because PostgreSQL's CREATE OR REPLACE
            // VIEW cannot remove or reorder existing columns. For a DateFrom of 2024-03-15 the
            // derived columns are 2024, a localized month-year label (the TM prefix follows the
            // server's lc_time), 3 as a number, '202403', the date 2024-03-15, and the CASE's
            // third month name. A NULL DateFrom gives NULL in all of them.
            migrationBuilder.Sql(
                    @"	DROP VIEW IF EXISTS process_mining_data;

	CREATE OR REPLACE VIEW process_mining_data AS
		SELECT
			el.""Id"", el.""CaseId"", el.""StatusName"", el.""ChildStatusName"", el.""DateFrom"", el.""DateTo"", el.""Duration"",
			cm.""IsAlgorithmicPath"", cm.""IsOptimalPath"", cm.""TimelineId"",
			sm.""ReachCaseCount"", sm.""UnreachCaseCount"", sm.""ReachTransitionCount"", sm.""UnreachTransitionCount"",
			tm.""Period"", tm.""PeriodMinInSeconds"", tm.""PeriodMaxInSeconds"", tm.""IsCycle"",
			el.""ProcessProjectId"",
			EXTRACT(year from (""DateFrom"")) as ""Год"",
			to_char(""DateFrom"", 'TMMon-YYYY') as ""Мес_Год"", 
			TO_CHAR(""DateFrom"", 'MM')::numeric AS ""Ном_Мес"",
			TO_CHAR(""DateFrom""::date,'YYYYMM') AS ""Год_Мес"",
			""DateFrom""::date  as ""Дата"",
			case EXTRACT(month from (""DateFrom"")) WHEN 1 then 'Январь'
			                    WHEN 2 then 'Февраль'
			                    WHEN 3 then 'Март'
			                    WHEN 4 then 'Апрель'
			                    WHEN 5 then 'Май'
			                    WHEN 6 then 'Июнь'
			                    WHEN 7 then 'Июль'
			                    WHEN 8 then 'Август'
			                    WHEN 9 then 'Сентябрь'
			                    WHEN 10 then 'Октябрь'
			                    WHEN 11 then 'Ноябрь'
			                    WHEN 12 then 'Декабрь'
			    END as ""Месяц""
		FROM ""BusinessKit"".""EventLog"" el
		LEFT JOIN ""BusinessKit"".""CaseMetrics"" cm ON (el.""CaseId"" = cm.""CaseId"" AND el.""ProcessProjectId"" = cm.""ProcessProjectId"")
		LEFT JOIN ""BusinessKit"".""StatusMetrics"" sm ON (el.""StatusName"" = sm.""StatusName"" AND el.""ProcessProjectId"" = sm.""ProcessProjectId"")
		LEFT JOIN ""BusinessKit"".""TransitionMetrics"" tm ON (el.""Id"" = tm.""EventLogId"")
		LEFT JOIN (SELECT DISTINCT ""StatusName"", ""ProcessProjectId"" FROM ""BusinessKit"".""StatusToProcessSteps"") stps ON (el.""StatusName"" = stps.""StatusName"" AND el.""ProcessProjectId"" = stps.""ProcessProjectId"");");
        }

        /// <summary>
        /// Reverting leaves the base columns and joins exactly as in Up, so only the calendar
        /// columns disappear.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The DROP is required here because the new definition has fewer columns than the
            // current one, which CREATE OR REPLACE alone would reject.
            migrationBuilder.Sql(
                    @"	DROP VIEW IF EXISTS  process_mining_data;

	CREATE OR REPLACE VIEW process_mining_data AS
		SELECT
			el.""Id"", el.""CaseId"", el.""StatusName"", el.""ChildStatusName"", el.""DateFrom"", el.""DateTo"", el.""Duration"",
			cm.""IsAlgorithmicPath"", cm.""IsOptimalPath"", cm.""TimelineId"",
			sm.""ReachCaseCount"", sm.""UnreachCaseCount"", sm.""ReachTransitionCount"", sm.""UnreachTransitionCount"",
			tm.""Period"", tm.""PeriodMinInSeconds"", tm.""PeriodMaxInSeconds"", tm.""IsCycle"",
			el.""ProcessProjectId""
		FROM ""BusinessKit"".""EventLog"" el
		LEFT JOIN ""BusinessKit"".""CaseMetrics"" cm ON (el.""CaseId"" = cm.""CaseId"" AND el.""ProcessProjectId"" = cm.""ProcessProjectId"")
		LEFT JOIN ""BusinessKit"".""StatusMetrics"" sm ON (el.""StatusName"" = sm.""StatusName"" AND el.""ProcessProjectId"" = sm.""ProcessProjectId"")
		LEFT JOIN ""BusinessKit"".""TransitionMetrics"" tm ON (el.""Id"" = tm.""EventLogId"")
		LEFT JOIN (SELECT DISTINCT ""StatusName"", ""ProcessProjectId"" FROM ""BusinessKit"".""StatusToProcessSteps"") stps ON (el.""StatusName"" = stps.""StatusName"" AND el.""ProcessProjectId"" = stps.""ProcessProjectId"");
");
        }
    }
}
