/*
 * Rolls back the gray-record schema change in the BusinessKit schema. It removes the foreign keys
 * on SourceLogId, drops the three GrayRecorder tables and the IsGrayRecord flag, and restores the
 * TaskRecordProjectLogId column, index names and foreign keys on the log event and node tables.
 * The foreign keys are removed first and re-created last, after the renames, so each new
 * constraint is built on the restored column name.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    public partial class GrayRecorderLogs : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Constraint names must match the database exactly, including the trailing tilde that
            // EF Core adds when it shortens a name longer than PostgreSQL's 63-character
            // identifier limit.
            migrationBuilder.DropForeignKey(
                name: "FK_TaskRecorderProjectLogEvents_TaskRecorderProjectLogs_Source~",
                table: "TaskRecorderProjectLogEvents",
                schema: "BusinessKit");

            migrationBuilder.DropForeignKey(
                name: "FK_TaskRecorderProjectLogNodes_TaskRecorderProjectLogs_SourceL~",
                table: "TaskRecorderProjectLogNodes",
                schema: "BusinessKit");

            // Dropping a table discards every row in it, so this step loses all recorded gray log
            // data, and nothing here restores it.
            migrationBuilder.DropTable(
                name: "GrayRecorderLogNodes",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "GrayRecorderLogEvents",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "GrayRecorderLogs",
                schema: "BusinessKit");

            // Any IsGrayRecord values on TaskRecords are lost the same way.
            migrationBuilder.DropColumn(
                name: "IsGrayRecord",
                schema: "BusinessKit",
                table: "TaskRecords");

            migrationBuilder.RenameColumn(
                name: "SourceLogId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogNodes",
                newName: "TaskRecordProjectLogId");

            // Each index is renamed along with its column, so its name again follows the
            // IX_Table_Column pattern that later migrations use to find it.
            migrationBuilder.RenameIndex(
                name: "IX_TaskRecorderProjectLogNodes_SourceLogId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogNodes",
                newName: "IX_TaskRecorderProjectLogNodes_TaskRecordProjectLogId");

            migrationBuilder.RenameColumn(
                name: "SourceLogId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogEvents",
                newName: "TaskRecordProjectLogId");

            migrationBuilder.RenameIndex(
                name: "IX_TaskRecorderProjectLogEvents_SourceLogId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogEvents",
                newName: "IX_TaskRecorderProjectLogEvents_TaskRecordProjectLogId");

            // With Cascade, deleting a TaskRecorderProjectLogs row also deletes its events here
            // and its nodes in the next call. NoAction leaves key updates to the database's
            // default check.
            migrationBuilder.AddForeignKey(
                name: "FK_TaskRecorderProjectLogEvents_TaskRecorderProjectLogs_TaskRe~",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogEvents",
                column: "TaskRecordProjectLogId",
                principalSchema: "BusinessKit",
                principalTable: "TaskRecorderProjectLogs",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade,
                onUpdate: ReferentialAction.NoAction);

            migrationBuilder.AddForeignKey(
                name: "FK_TaskRecorderProjectLogNodes_TaskRecorderProjectLogs_TaskRec~",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogNodes",
                column: "TaskRecordProjectLogId",
                principalSchema: "BusinessKit",
                principalTable: "TaskRecorderProjectLogs",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade,
                onUpdate: ReferentialAction.NoAction);
        }
    }
}
