/*
 * Defines an Entity Framework Core migration for PSDatabaseContext that adds a process_mining_data
 * view over the BusinessKit tables. Up creates the view with raw SQL, and Down drops it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
{
	[DbContext(typeof(PSDatabaseContext))]
	[Migration("20240315082454_AddViewForMatchingPmData")]
	public partial class AddViewForMatchingPmData : Migration
	{
		protected override void Up(MigrationBuilder migrationBuilder)
		{
			// The view is dropped before it is created, so an older definition with different
			// columns cannot block the create. The left joins keep every EventLog row. Case
			// metrics match on case and project, status metrics on status and project, and
			// transition metrics on the event's Id. Columns with no match come back null.
			migrationBuilder.Sql("\tDROP VIEW IF EXISTS process_mining_data;\r\n" +
				"\r\n" +
				"\tCREATE OR REPLACE VIEW process_mining_data AS\r\n" +
				"\t\tSELECT\r\n" +
				"\t\t\tel.\"Id\", el.\"CaseId\", el.\"StatusName\", el.\"ChildStatusName\", el.\"DateFrom\", el.\"DateTo\", el.\"Duration\",\r\n" +
				"\t\t\tcm.\"IsGoldenPath\", cm.\"TimelineId\",\r\n" +
				"\t\t\tsm.\"ReachCaseCount\", sm.\"UnreachCaseCount\", sm.\"ReachTransitionCount\", sm.\"UnreachTransitionCount\",\r\n" +
				"\t\t\ttm.\"Period\", tm.\"PeriodMinInSeconds\", tm.\"PeriodMaxInSeconds\", tm.\"IsCycle\",\r\n" +
				"\t\t\tel.\"ProcessProjectId\"\r\n" +
				"\t\tFROM \"BusinessKit\".\"EventLog\" el\r\n" +
				"\t\tLEFT JOIN \"BusinessKit\".\"CaseMetrics\" cm ON (el.\"CaseId\" = cm.\"CaseId\" AND el.\"ProcessProjectId\" = cm.\"ProcessProjectId\")\r\n" +
				"\t\tLEFT JOIN \"BusinessKit\".\"StatusMetrics\" sm ON (el.\"StatusName\" = sm.\"StatusName\" AND el.\"ProcessProjectId\" = sm.\"ProcessProjectId\")\r\n" +
				"\t\tLEFT JOIN \"BusinessKit\".\"TransitionMetrics\" tm ON (el.\"Id\" = tm.\"EventLogId\")\r\n" +
				"\t\tLEFT JOIN (SELECT DISTINCT \"StatusName\", \"ProcessProjectId\" FROM \"BusinessKit\".\"StatusToProcessSteps\") stps ON (el.\"StatusName\" = stps.\"StatusName\" AND el.\"ProcessProjectId\" = stps.\"ProcessProjectId\");");
		}

		protected override void Down(MigrationBuilder migrationBuilder)
		{
			// Only the view is removed, so the BusinessKit tables stay as they are. IF EXISTS lets
			// this run even when the view is already gone.
			migrationBuilder.Sql("\tDROP VIEW IF EXISTS process_mining_data;\t\t\t\t");
		}
	}
}
