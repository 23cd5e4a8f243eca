/*
 * Replaces the single nullable RecorderId link from GrayRecorderLogs and TaskRecorderProjectLogs
 * to TaskRecorders with two join tables, so that each log can reference many recorders. Up creates
 * the join tables and copies every existing non-null RecorderId link into them with raw SQL. Only
 * after that does it drop the old foreign keys, indexes and columns, because the copy reads
 * columns that are removed afterwards. Down drops the join tables and restores the nullable
 * columns, indexes and foreign keys without copying any links back, so the restored columns start
 * out null. All objects are in the BusinessKit schema.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231109133308_AddManyRecorderToLog")]
    public partial class AddManyRecorderToLog : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Join table for gray logs. Both foreign keys cascade, so deleting a log or a recorder
            // also deletes its link rows.
            migrationBuilder.CreateTable(
                name: "GrayRecorderLogTaskRecorder",
                columns: table => new
                {
                    GrayRecorderLogId = table.Column<System.Guid>(type: "uuid", nullable: false),
                    RecordersId = table.Column<int>(type: "integer", nullable: false)
                },
                schema: "BusinessKit",
                constraints: table =>
                {
                    // The composite key lets a given log and recorder pair appear only once.
                    // Because the key leads with GrayRecorderLogId, a separate index on
                    // RecordersId is created at the end of Up.
                    table.PrimaryKey("PK_GrayRecorderLogTaskRecorder", x => new { x.GrayRecorderLogId, x.RecordersId });
                    table.ForeignKey(
                        name: "FK_GrayRecorderLogTaskRecorder_GrayRecorderLogs_GrayRecorderLo~",
                        column: x => x.GrayRecorderLogId,
                        principalSchema: "BusinessKit",
                        principalTable: "GrayRecorderLogs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_GrayRecorderLogTaskRecorder_TaskRecorders_RecordersId",
                        column: x => x.RecordersId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Join table for project logs. Its columns are declared with RecordersId first, which
            // is the reverse of the gray log table.
            migrationBuilder.CreateTable(
                name: "TaskRecorderTaskRecorderProjectLog",
                columns: table => new
                {
                    RecordersId = table.Column<int>(type: "integer", nullable: false),
                    TaskRecorderProjectLogId = table.Column<System.Guid>(type: "uuid", nullable: false)
                },
                schema: "BusinessKit",
                constraints: table =>
                {
                    // This key leads with RecordersId, so the extra index created at the end of Up
                    // covers TaskRecorderProjectLogId instead.
                    table.PrimaryKey("PK_TaskRecorderTaskRecorderProjectLog", x => new { x.RecordersId, x.TaskRecorderProjectLogId });
                    table.ForeignKey(
                        name: "FK_TaskRecorderTaskRecorderProjectLog_TaskRecorders_RecordersId",
                        column: x => x.RecordersId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_TaskRecorderTaskRecorderProjectLog_TaskRecorderProjectLogs_~",
                        column: x => x.TaskRecorderProjectLogId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjectLogs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Copies each project log's current recorder into the join table before the column is
            // dropped. Rows with a null RecorderId are skipped, so a log without a recorder gets
            // no link. For example, a log with Id g and RecorderId 5 becomes the row (5, g). The
            // INSERT has no column list, so it depends on the column order declared above.
            migrationBuilder.Sql("WITH upd AS (SELECT \"RecorderId\" as \"RecordersId\", \"Id\" as \"TaskRecorderProjectLogId\" FROM \"BusinessKit\".\"TaskRecorderProjectLogs\" WHERE \"RecorderId\" is not null) INSERT INTO \"BusinessKit\".\"TaskRecorderTaskRecorderProjectLog\" SELECT \"RecordersId\", \"TaskRecorderProjectLogId\" FROM upd");

            // Same copy for gray logs, but the SELECT emits GrayRecorderLogId before RecordersId
            // to match this table's column order. Each old log contributes at most one row, so the
            // composite key cannot be violated.
            migrationBuilder.Sql("WITH upd AS (SELECT \"RecorderId\" as \"RecordersId\", \"Id\" as \"GrayRecorderLogId\" FROM \"BusinessKit\".\"GrayRecorderLogs\"  WHERE \"RecorderId\" is not null) INSERT INTO \"BusinessKit\".\"GrayRecorderLogTaskRecorder\" SELECT \"GrayRecorderLogId\", \"RecordersId\" FROM upd");

            // The foreign keys and indexes on RecorderId are dropped before the column itself.
            migrationBuilder.DropForeignKey(
                name: "FK_GrayRecorderLogs_TaskRecorders_RecorderId",
                schema: "BusinessKit",
                table: "GrayRecorderLogs");

            migrationBuilder.DropForeignKey(
                name: "FK_TaskRecorderProjectLogs_TaskRecorders_RecorderId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogs");

            migrationBuilder.DropIndex(
                name: "IX_TaskRecorderProjectLogs_RecorderId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogs");

            migrationBuilder.DropIndex(
                name: "IX_GrayRecorderLogs_RecorderId",
                schema: "BusinessKit",
                table: "GrayRecorderLogs");

            // Dropping the columns must come after both SQL copies, or the existing links would be
            // gone before they are read.
            migrationBuilder.DropColumn(
                name: "RecorderId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogs");

            migrationBuilder.DropColumn(
                name: "RecorderId",
                schema: "BusinessKit",
                table: "GrayRecorderLogs");

            migrationBuilder.CreateIndex(
                name: "IX_GrayRecorderLogTaskRecorder_RecordersId",
                schema: "BusinessKit",
                table: "GrayRecorderLogTaskRecorder",
                column: "RecordersId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderTaskRecorderProjectLog_TaskRecorderProjectLogId",
                schema: "BusinessKit",
                table: "TaskRecorderTaskRecorderProjectLog",
                column: "TaskRecorderProjectLogId");
        }

        /// <summary>
        /// Reverses the schema changes of Up, but any links held in the join tables are discarded
        /// rather than written back.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "GrayRecorderLogTaskRecorder",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "TaskRecorderTaskRecorderProjectLog",
                schema: "BusinessKit");

            // Added as nullable so the column can be created on existing rows without a value;
            // every log ends up with a null RecorderId.
            migrationBuilder.AddColumn<int>(
                name: "RecorderId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogs",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "RecorderId",
                schema: "BusinessKit",
                table: "GrayRecorderLogs",
                type: "integer",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderProjectLogs_RecorderId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogs",
                column: "RecorderId");

            migrationBuilder.CreateIndex(
                name: "IX_GrayRecorderLogs_RecorderId",
                schema: "BusinessKit",
                table: "GrayRecorderLogs",
                column: "RecorderId");

            // The restored foreign keys use NoAction instead of cascade, so the database rejects
            // deleting a TaskRecorder that a log still references.
            migrationBuilder.AddForeignKey(
                name: "FK_GrayRecorderLogs_TaskRecorders_RecorderId",
                schema: "BusinessKit",
                table: "GrayRecorderLogs",
                column: "RecorderId",
                principalSchema: "BusinessKit",
                principalTable: "TaskRecorders",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);

            migrationBuilder.AddForeignKey(
                name: "FK_TaskRecorderProjectLogs_TaskRecorders_RecorderId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogs",
                column: "RecorderId",
                principalSchema: "BusinessKit",
                principalTable: "TaskRecorders",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }
    }
}
