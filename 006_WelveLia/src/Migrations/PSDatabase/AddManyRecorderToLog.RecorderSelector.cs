/*
 * Schema migration that links gray recorder logs to task recorders and recorder selectors. Up
 * gives each TaskRecorders row an optional reference to one GrayRecorderLogs row. It also adds two
 * many-to-many join tables in the BusinessKit schema, one pairing logs with task recorders and one
 * pairing logs with selectors. Down removes the same objects in dependency order, with constraints
 * dropped before the columns they sit on.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddManyRecorderToLog : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing TaskRecorders rows stay valid and read as having no log after
            // the migration runs.
            migrationBuilder.AddColumn<int>(
                name: "GrayRecorderLogId",
                table: "TaskRecorders",
                type: "INTEGER",
                nullable: true);

            // Indexes the new column, so finding the recorders that point at one log does not scan
            // TaskRecorders.
            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorders_GrayRecorderLogId",
                table: "TaskRecorders",
                column: "GrayRecorderLogId");

            // No onDelete is given here, unlike the join tables below, so deleting a log requests
            // no cascade to the recorders that reference it.
            migrationBuilder.AddForeignKey(
                name: "FK_TaskRecorders_GrayRecorderLogs_GrayRecorderLogId",
                table: "TaskRecorders",
                column: "GrayRecorderLogId",
                principalTable: "GrayRecorderLogs",
                principalColumn: "Id");

            migrationBuilder.CreateTable(
                name: "GrayRecorderLogTaskRecorder",
                columns: table => new
                {
                    GrayRecorderLogId = table.Column<int>(type: "int", nullable: false),
                    RecordersId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key on both ids allows a given log and recorder to be paired
                    // at most once; inserting the same pair twice fails.
                    table.PrimaryKey("PK_GrayRecorderLogTaskRecorder", x => new { x.GrayRecorderLogId, x.RecordersId });
                    // This and the next foreign key cascade, so deleting either a log or a
                    // recorder removes only its pairing rows from this table.
                    table.ForeignKey(
                        name: "FK_GrayRecorderLogTaskRecorder_GrayRecorderLogs_GrayRecorderLo~",
                        column: x => x.GrayRecorderLogId,
                        principalTable: "GrayRecorderLogs",
                        principalColumn: "Id",
                        principalSchema: "BusinessKit",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_GrayRecorderLogTaskRecorder_TaskRecorders_RecordersId",
                        column: x => x.RecordersId,
                        principalTable: "TaskRecorders",
                        principalColumn: "Id",
                        principalSchema: "BusinessKit",
                        onDelete: ReferentialAction.Cascade);
                },
                schema: "BusinessKit");

            migrationBuilder.CreateTable(
                name: "GrayRecorderLogRecorderSelector",
                columns: table => new
                {
                    GrayRecorderLogsId = table.Column<int>(type: "int", nullable: false),
                    SelectorsId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // Same one-row-per-pair rule, here for logs and selectors.
                    table.PrimaryKey("PK_GrayRecorderLogRecorderSelector", x => new { x.GrayRecorderLogsId, x.SelectorsId });
                    table.ForeignKey(
                        name: "FK_GrayRecorderLogRecorderSelector_GrayRecorderLogs_GrayRecorder~",
                        column: x => x.GrayRecorderLogsId,
                        principalTable: "GrayRecorderLogs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Only the log side of this table cascades; the selector side sets no
                    // onDelete, so deleting a selector does not request removal of its pairing
                    // rows.
                    table.ForeignKey(
                        name: "FK_GrayRecorderLogRecorderSelector_RecorderSelectors_SelectorsId",
                        column: x => x.SelectorsId,
                        principalTable: "RecorderSelectors",
                        principalColumn: "Id");
                },
                schema: "BusinessKit");

            // The composite primary key already serves lookups by its leading log column; this
            // index serves the reverse lookup, from a recorder to its logs.
            migrationBuilder.CreateIndex(
                name: "IX_GrayRecorderLogTaskRecorder_RecordersId",
                table: "GrayRecorderLogTaskRecorder",
                column: "RecordersId");

            // Reverse lookup from a selector to its logs, for the same reason.
            migrationBuilder.CreateIndex(
                name: "IX_GrayRecorderLogRecorderSelector_SelectorsId",
                table: "GrayRecorderLogRecorderSelector",
                column: "SelectorsId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint goes first because it depends on GrayRecorderLogId, which is dropped
            // last.
            migrationBuilder.DropForeignKey(
                name: "FK_TaskRecorders_GrayRecorderLogs_GrayRecorderLogId",
                table: "TaskRecorders");

            migrationBuilder.DropTable(
                name: "GrayRecorderLogTaskRecorder",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "GrayRecorderLogRecorderSelector",
                schema: "BusinessKit");

            // The index must go before its column can be dropped.
            migrationBuilder.DropIndex(
                name: "IX_TaskRecorders_GrayRecorderLogId",
                table: "TaskRecorders");

            migrationBuilder.DropColumn(
                name: "GrayRecorderLogId",
                table: "TaskRecorders");
        }
    }
}
