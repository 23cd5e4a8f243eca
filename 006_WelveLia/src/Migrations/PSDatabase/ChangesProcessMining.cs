/*
 * Schema migration for PSDatabaseContext in the BusinessKit schema, run by Entity Framework Core's
 * migration runner rather than called from application code. Up makes EventLog.ChildStatusName a
 * nullable integer, creates the ETEProjectAttributeNamings table and adds thirteen non-unique
 * single-column indexes to the event-log and metrics tables. Down drops that table and the same
 * thirteen indexes by name, so each index name in Down must match the one given in Up.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20241107160101_ChangesProcessMining")]
    public partial class ChangesProcessMining : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // With nullable set to true, EventLog rows may hold no ChildStatusName, so code
            // reading this column as an int must handle a missing value.
            migrationBuilder.AlterColumn<int>(
                name: "ChildStatusName",
                schema: "BusinessKit",
                table: "EventLog",
                nullable: true);

            // New table keyed by a Guid; no default value is set for Id, so the inserting code
            // supplies it. The column types are PostgreSQL types (uuid, bigint, text).
            migrationBuilder.CreateTable(
                name: "ETEProjectAttributeNamings",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ProcessProjectId = table.Column<long>(type: "bigint", nullable: false),
                    AttributesNames = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // The only constraint on the new table is its primary key. ProcessProjectId is
                    // required but has no foreign key, so the database does not check that it
                    // refers to an existing project.
                    table.PrimaryKey("PK_ETEProjectAttributeNamings", x => x.Id);
                });

            // CreateIndex makes a non-unique index unless told otherwise, so duplicate EventLogId
            // values in TransitionMetrics stay allowed. Every index below follows the same
            // IX_Table_Column naming and sits on a single column.
            migrationBuilder.CreateIndex(
                name: "IX_TransitionMetrics_EventLogId",
                schema: "BusinessKit",
                table: "TransitionMetrics",
                column: "EventLogId");

            migrationBuilder.CreateIndex(
                name: "IX_ThroughputMetrics_ProcessProjectId",
                schema: "BusinessKit",
                table: "ThroughputMetrics",
                column: "ProcessProjectId");

            // StatusName is indexed on both ThroughputMetrics and StatusMetrics, in addition to
            // their ProcessProjectId indexes, so lookups can filter on either column.
            migrationBuilder.CreateIndex(
                name: "IX_ThroughputMetrics_StatusName",
                schema: "BusinessKit",
                table: "ThroughputMetrics",
                column: "StatusName");

            migrationBuilder.CreateIndex(
                name: "IX_StatusMetrics_ProcessProjectId",
                schema: "BusinessKit",
                table: "StatusMetrics",
                column: "ProcessProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_StatusMetrics_StatusName",
                schema: "BusinessKit",
                table: "StatusMetrics",
                column: "StatusName");

            migrationBuilder.CreateIndex(
                name: "IX_EventLogTimelines_ProcessProjectId",
                schema: "BusinessKit",
                table: "EventLogTimelines",
                column: "ProcessProjectId");

            // EventLog gets three separate indexes (CaseId, DateFrom, ProcessProjectId). A query
            // filtering on two of them together can use only one of these indexes, since none
            // spans more than one column.
            migrationBuilder.CreateIndex(
                name: "IX_EventLog_CaseId",
                schema: "BusinessKit",
                table: "EventLog",
                column: "CaseId");

            // An ordinary index on DateFrom also serves range filters and ordering by date, not
            // just equality matches.
            migrationBuilder.CreateIndex(
                name: "IX_EventLog_DateFrom",
                schema: "BusinessKit",
                table: "EventLog",
                column: "DateFrom");

            migrationBuilder.CreateIndex(
                name: "IX_EventLog_ProcessProjectId",
                schema: "BusinessKit",
                table: "EventLog",
                column: "ProcessProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_CaseMetrics_CaseId",
                schema: "BusinessKit",
                table: "CaseMetrics",
                column: "CaseId");

            migrationBuilder.CreateIndex(
                name: "IX_CaseMetrics_ProcessProjectId",
                schema: "BusinessKit",
                table: "CaseMetrics",
                column: "ProcessProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_EventLogAttributes_EventLogId",
                schema: "BusinessKit",
                table: "EventLogAttributes",
                column: "EventLogId");

            // Last index added by Up; each index created here has a matching DropIndex in Down.
            migrationBuilder.CreateIndex(
                name: "IX_EventLogAttributes_ProcessProjectId",
                schema: "BusinessKit",
                table: "EventLogAttributes",
                column: "ProcessProjectId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table deletes every row stored in ETEProjectAttributeNamings along with
            // its primary key.
            migrationBuilder.DropTable(
                name: "ETEProjectAttributeNamings",
                schema: "BusinessKit");

            // DropIndex finds the index by name and schema, so renaming an index in Up without
            // changing it here makes rollback fail. Only the indexes are removed; the indexed
            // tables and their rows stay.
            migrationBuilder.DropIndex(
                name: "IX_TransitionMetrics_EventLogId",
                schema: "BusinessKit",
                table: "TransitionMetrics");

            migrationBuilder.DropIndex(
                name: "IX_ThroughputMetrics_ProcessProjectId",
                schema: "BusinessKit",
                table: "ThroughputMetrics");

            migrationBuilder.DropIndex(
                name: "IX_ThroughputMetrics_StatusName",
                schema: "BusinessKit",
                table: "ThroughputMetrics");

            migrationBuilder.DropIndex(
                name: "IX_StatusMetrics_ProcessProjectId",
                schema: "BusinessKit",
                table: "StatusMetrics");

            migrationBuilder.DropIndex(
                name: "IX_StatusMetrics_StatusName",
                schema: "BusinessKit",
                table: "StatusMetrics");

            migrationBuilder.DropIndex(
                name: "IX_EventLogTimelines_ProcessProjectId",
                schema: "BusinessKit",
                table: "EventLogTimelines");

            migrationBuilder.DropIndex(
                name: "IX_EventLog_CaseId",
                schema: "BusinessKit",
                table: "EventLog");

            migrationBuilder.DropIndex(
                name: "IX_EventLog_DateFrom",
                schema: "BusinessKit",
                table: "EventLog");

            migrationBuilder.DropIndex(
                name: "IX_EventLog_ProcessProjectId",
                schema: "BusinessKit",
                table: "EventLog");

            migrationBuilder.DropIndex(
                name: "IX_CaseMetrics_CaseId",
                schema: "BusinessKit",
                table: "CaseMetrics");

            migrationBuilder.DropIndex(
                name: "IX_CaseMetrics_ProcessProjectId",
                schema: "BusinessKit",
                table: "CaseMetrics");

            migrationBuilder.DropIndex(
                name: "IX_EventLogAttributes_EventLogId",
                schema: "BusinessKit",
                table: "EventLogAttributes");

            // Last of the thirteen DropIndex calls, matching the last CreateIndex in Up.
            migrationBuilder.DropIndex(
                name: "IX_EventLogAttributes_ProcessProjectId",
                schema: "BusinessKit",
                table: "EventLogAttributes");
        }
    }
}
