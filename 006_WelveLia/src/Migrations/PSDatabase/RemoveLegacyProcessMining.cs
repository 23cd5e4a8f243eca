/*
 * An Entity Framework Core migration against PostgreSQL that removes the process-mining feature
 * from the PSDatabase context. Its single Up method runs raw SQL first, to drop matching views and
 * to delete rows tied to the feature, and then issues schema operations. Those operations detach
 * two shared tables from the project table, drop the feature's own tables, and strip the leftover
 * index and column from the shared tables. The steps run in the written order, and later steps
 * depend on earlier ones having removed anything that still references the objects they drop.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace WelveLia.Migrations.PSDatabase {
    [DbContext(typeof(global::WelveLia.Infrastructure.Persistence.Context.PSDatabaseContext))]
    [Migration("20260824154612_RemoveLegacyProcessMining")]
    public partial class RemoveLegacyProcessMining : Migration {
        protected override void Up(MigrationBuilder migrationBuilder) {
            // Drop the legacy 'process_mining_data' / 'process_mining_data_N' views in every schema.
            migrationBuilder.Sql(@"DO $$
DECLARE legacy_view record;
BEGIN
    FOR legacy_view IN
        SELECT schemaname, viewname FROM pg_views
        WHERE viewname ~ '^process_mining_data(_[0-9]+)?$'
    LOOP
        EXECUTE format('DROP VIEW IF EXISTS %I.%I',
                       legacy_view.schemaname, legacy_view.viewname);
    END LOOP;
END $$;");
            // Remove stored notifications of type 2.
            migrationBuilder.Sql("DELETE FROM \"BusinessKit\".\"Notifications\" WHERE \"Type\" = 2;");
            // Remove E2E Process Project rows from the shared entity-shares table
            // (the table itself is kept).
            migrationBuilder.Sql("DELETE FROM \"BusinessKit\".\"EntityShares\" WHERE discriminator = 'e2e_process_project';");
            // Remove E2E Process Project rows from the shared access-requests table
            // (the table itself is kept).
            migrationBuilder.Sql("DELETE FROM \"BusinessKit\".\"EntityAccessRequests\" WHERE discriminator = 'e2e_process_project';");
            // Drop foreign keys to the removed project table.
            migrationBuilder.DropForeignKey(
                name: "FK_EntityAccessRequests_E2EProcessProjects_E2EProcessProjectId",
                table: "EntityAccessRequests",
                schema: "BusinessKit");
            // Both foreign keys must be gone before E2EProcessProjects is dropped further down.
            // Otherwise that DROP TABLE would fail, because rows in the kept shared tables still
            // reference it.
            migrationBuilder.DropForeignKey(
                name: "FK_EntityShares_E2EProcessProjects_E2EProcessProjectId",
                table: "EntityShares",
                schema: "BusinessKit");
            // Drop the tables owned by the removed process-mining module.
            migrationBuilder.DropTable(
                name: "CaseMetrics",
                schema: "BusinessKit");
            migrationBuilder.DropTable(
                name: "E2EProcessSteps",
                schema: "BusinessKit");
            migrationBuilder.DropTable(
                name: "ETEProcessStepProperties",
                schema: "BusinessKit");
            migrationBuilder.DropTable(
                name: "ETEProjectAttributeNamings",
                schema: "BusinessKit");
            migrationBuilder.DropTable(
                name: "EventLog",
                schema: "BusinessKit");
            migrationBuilder.DropTable(
                name: "EventLogHypotheses",
                schema: "BusinessKit");
            migrationBuilder.DropTable(
                name: "EventLogsAttributes",
                schema: "BusinessKit");
            migrationBuilder.DropTable(
                name: "ProcessMiningProjects",
                schema: "BusinessKit");
            // This table is the only one here that lives in the Metrics schema rather than
            // BusinessKit.
            migrationBuilder.DropTable(
                name: "ProcessTransitionMetrics",
                schema: "Metrics");
            migrationBuilder.DropTable(
                name: "StatusColors",
                schema: "BusinessKit");
            migrationBuilder.DropTable(
                name: "StatusMetrics",
                schema: "BusinessKit");
            migrationBuilder.DropTable(
                name: "StatusToProcessSteps",
                schema: "BusinessKit");
            migrationBuilder.DropTable(
                name: "ThroughputMetrics",
                schema: "BusinessKit");
            migrationBuilder.DropTable(
                name: "TimelinesToProjectsLinks",
                schema: "BusinessKit");
            migrationBuilder.DropTable(
                name: "TransitionMetrics",
                schema: "BusinessKit");
            // Reordering these drops is risky: a table must not be dropped while another table
            // that has not been dropped yet still holds a foreign key to it. E2EProcessProjects
            // comes after the two shared-table keys to it were removed above.
            migrationBuilder.DropTable(
                name: "E2EProcessPropertyList",
                schema: "BusinessKit");
            migrationBuilder.DropTable(
                name: "E2EProcessProjects",
                schema: "BusinessKit");
            migrationBuilder.DropTable(
                name: "EventLogTimelines",
                schema: "BusinessKit");
            // Drop the indexes and columns belonging to the removed project table.
            migrationBuilder.DropIndex(
                name: "IX_EntityShares_E2EProcessProjectId_Role_SharedTo",
                table: "EntityShares",
                schema: "BusinessKit");
            // The indexes are removed before their columns. Each index covers E2EProcessProjectId
            // together with Role and a user column, so it cannot outlive that column.
            migrationBuilder.DropIndex(
                name: "IX_EntityAccessRequests_E2EProcessProjectId_Role_RequestedBy",
                table: "EntityAccessRequests",
                schema: "BusinessKit");
            // Dropping the column is safe for the data only because the e2e_process_project rows
            // were deleted earlier in this method. What remains are rows of the other
            // discriminators, which the column change leaves in place.
            migrationBuilder.DropColumn(
                name: "E2EProcessProjectId",
                table: "EntityShares",
                schema: "BusinessKit");
            migrationBuilder.DropColumn(
                name: "E2EProcessProjectId",
                table: "EntityAccessRequests",
                schema: "BusinessKit");
        }
    }
}
