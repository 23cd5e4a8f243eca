/*
 * Moves the link to a task recorder from task records onto metadata events, and gives click and
 * keyboard events a link to a metadata event. Up first adds three new nullable columns and fills
 * them with raw SQL that follows the existing TaskRecordId relations. Only after that does it
 * remove TaskRecords.RecorderId, which the backfill reads. Indexes and foreign keys on the new
 * columns are created last, once the data is in place. Down removes the new links and restores the
 * old column, index and foreign key in the reverse order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231012123948_AddMultimonitorRecordSync")]
    public partial class AddMultimonitorRecordSync : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable because existing rows have no value until the UPDATE statements below run,
            // and rows with no matching metadata stay NULL afterwards.
            migrationBuilder.AddColumn<int>(
                name: "MetadataId",
                schema: "BusinessKit",
                table: "UIClickEvents",
                type: "integer",
                nullable: true);
            // Filled from the owning task record, so a task record whose RecorderId is NULL leaves
            // NULL here too.
            migrationBuilder.AddColumn<int>(
                name: "RecorderId",
                schema: "BusinessKit",
                table: "MatadataEvents",
                type: "integer",
                nullable: true);
            migrationBuilder.AddColumn<int>(
                name: "MetadataId",
                schema: "BusinessKit",
                table: "KeyboardInputEvents",
                type: "integer",
                nullable: true);
            //Copy the recorder id to the metadata events and link click and keyboard events to their metadata before RecorderId is removed from TaskRecords.
            migrationBuilder.Sql("UPDATE \"BusinessKit\".\"MatadataEvents\" mtd SET \"RecorderId\" = (SELECT \"RecorderId\" FROM \"BusinessKit\".\"TaskRecords\" tr WHERE tr.\"Id\" = mtd.\"TaskRecordId\")");
            // This is a scalar subquery, so when a task record has several metadata rows it takes
            // the one with the lowest Id. A click event
            // whose task record has no metadata row gets NULL.
            migrationBuilder.Sql("UPDATE \"BusinessKit\".\"UIClickEvents\" uce SET \"MetadataId\" = (SELECT \"Id\" FROM \"BusinessKit\".\"MatadataEvents\" mtd WHERE mtd.\"TaskRecordId\" = uce.\"TaskRecordId\" ORDER BY mtd.\"Id\" LIMIT 1)");
            // Uses the same lowest-Id rule as the click-event query, so click and keyboard events
            // that share a task record point at the same metadata row. For example, if metadata
            // rows 12 and 15 both belong to task record 7, events of both kinds on task record 7
            // get MetadataId 12.
            migrationBuilder.Sql("UPDATE \"BusinessKit\".\"KeyboardInputEvents\" ke SET \"MetadataId\" = (SELECT \"Id\" FROM \"BusinessKit\".\"MatadataEvents\" mtd WHERE mtd.\"TaskRecordId\" = ke.\"TaskRecordId\" ORDER BY mtd.\"Id\" LIMIT 1)");
            // The foreign key goes before its index and column. Dropping the column any earlier
            // would make the first UPDATE above fail, since that statement reads
            // TaskRecords.RecorderId.
            migrationBuilder.DropForeignKey(
                name: "FK_TaskRecords_TaskRecorders_RecorderId",
                schema: "BusinessKit",
                table: "TaskRecords");

            migrationBuilder.DropIndex(
                name: "IX_TaskRecords_RecorderId",
                schema: "BusinessKit",
                table: "TaskRecords");

            migrationBuilder.DropColumn(
                name: "RecorderId",
                schema: "BusinessKit",
                table: "TaskRecords");

            // Index names follow the IX_Table_Column pattern, and Down drops them by these same
            // names.
            migrationBuilder.CreateIndex(
                name: "IX_UIClickEvents_MetadataId",
                schema: "BusinessKit",
                table: "UIClickEvents",
                column: "MetadataId");

            migrationBuilder.CreateIndex(
                name: "IX_MatadataEvents_RecorderId",
                schema: "BusinessKit",
                table: "MatadataEvents",
                column: "RecorderId");

            migrationBuilder.CreateIndex(
                name: "IX_KeyboardInputEvents_MetadataId",
                schema: "BusinessKit",
                table: "KeyboardInputEvents",
                column: "MetadataId");

            // No onDelete is given, so the migration builder's default of no action applies. The
            // database then rejects deleting a metadata row that a keyboard event still
            // references.
            migrationBuilder.AddForeignKey(
                name: "FK_KeyboardInputEvents_MatadataEvents_MetadataId",
                schema: "BusinessKit",
                table: "KeyboardInputEvents",
                column: "MetadataId",
                principalSchema: "BusinessKit",
                principalTable: "MatadataEvents",
                principalColumn: "Id");

            // Created after the backfill, and every copied value came from a
            // TaskRecords.RecorderId that was itself under a foreign key to TaskRecorders, so
            // existing rows satisfy it.
            migrationBuilder.AddForeignKey(
                name: "FK_MatadataEvents_TaskRecorders_RecorderId",
                schema: "BusinessKit",
                table: "MatadataEvents",
                column: "RecorderId",
                principalSchema: "BusinessKit",
                principalTable: "TaskRecorders",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_UIClickEvents_MatadataEvents_MetadataId",
                schema: "BusinessKit",
                table: "UIClickEvents",
                column: "MetadataId",
                principalSchema: "BusinessKit",
                principalTable: "MatadataEvents",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Steps run in the reverse order of Up: constraints first, then indexes, then columns.
            migrationBuilder.DropForeignKey(
                name: "FK_KeyboardInputEvents_MatadataEvents_MetadataId",
                schema: "BusinessKit",
                table: "KeyboardInputEvents");

            migrationBuilder.DropForeignKey(
                name: "FK_MatadataEvents_TaskRecorders_RecorderId",
                schema: "BusinessKit",
                table: "MatadataEvents");

            migrationBuilder.DropForeignKey(
                name: "FK_UIClickEvents_MatadataEvents_MetadataId",
                schema: "BusinessKit",
                table: "UIClickEvents");

            migrationBuilder.DropIndex(
                name: "IX_UIClickEvents_MetadataId",
                schema: "BusinessKit",
                table: "UIClickEvents");

            migrationBuilder.DropIndex(
                name: "IX_MatadataEvents_RecorderId",
                schema: "BusinessKit",
                table: "MatadataEvents");

            migrationBuilder.DropIndex(
                name: "IX_KeyboardInputEvents_MetadataId",
                schema: "BusinessKit",
                table: "KeyboardInputEvents");

            // Dropping these columns discards the backfilled links, and no SQL step writes them
            // anywhere else first.
            migrationBuilder.DropColumn(
                name: "MetadataId",
                schema: "BusinessKit",
                table: "UIClickEvents");

            migrationBuilder.DropColumn(
                name: "RecorderId",
                schema: "BusinessKit",
                table: "MatadataEvents");

            migrationBuilder.DropColumn(
                name: "MetadataId",
                schema: "BusinessKit",
                table: "KeyboardInputEvents");

            // Re-added as nullable with no default and no SQL copy from MatadataEvents, so every
            // task record comes back with RecorderId NULL.
            migrationBuilder.AddColumn<int>(
                name: "RecorderId",
                schema: "BusinessKit",
                table: "TaskRecords",
                type: "integer",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecords_RecorderId",
                schema: "BusinessKit",
                table: "TaskRecords",
                column: "RecorderId");

            // Restores the same constraint name that Up drops, so running Up again after Down
            // finds it.
            migrationBuilder.AddForeignKey(
                name: "FK_TaskRecords_TaskRecorders_RecorderId",
                schema: "BusinessKit",
                table: "TaskRecords",
                column: "RecorderId",
                principalSchema: "BusinessKit",
                principalTable: "TaskRecorders",
                principalColumn: "Id");
        }
    }
}
