using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabaseSchema
{
    /// <inheritdoc />
    public partial class UniversalRecorderLogRecorders : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_TaskRecorders_UniversalRecorderLogs_UniversalRecorderLogId",
                schema: "BusinessKit",
                table: "TaskRecorders");

            migrationBuilder.DropIndex(
                name: "IX_TaskRecorders_UniversalRecorderLogId",
                schema: "BusinessKit",
                table: "TaskRecorders");

            migrationBuilder.DropColumn(
                name: "UniversalRecorderLogId",
                schema: "BusinessKit",
                table: "TaskRecorders");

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

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderUniversalRecorderLog_UniversalRecorderLogId",
                schema: "BusinessKit",
                table: "TaskRecorderUniversalRecorderLog",
                column: "UniversalRecorderLogId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "TaskRecorderUniversalRecorderLog",
                schema: "BusinessKit");

            migrationBuilder.AddColumn<Guid>(
                name: "UniversalRecorderLogId",
                schema: "BusinessKit",
                table: "TaskRecorders",
                type: "uuid",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorders_UniversalRecorderLogId",
                schema: "BusinessKit",
                table: "TaskRecorders",
                column: "UniversalRecorderLogId");

            migrationBuilder.AddForeignKey(
                name: "FK_TaskRecorders_UniversalRecorderLogs_UniversalRecorderLogId",
                schema: "BusinessKit",
                table: "TaskRecorders",
                column: "UniversalRecorderLogId",
                principalSchema: "BusinessKit",
                principalTable: "UniversalRecorderLogs",
                principalColumn: "Id");
        }
    }
}
