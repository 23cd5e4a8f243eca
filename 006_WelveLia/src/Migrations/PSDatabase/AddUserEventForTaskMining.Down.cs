/*
 * Undoes the task-mining schema change in the BusinessKit schema. It removes the two foreign keys
 * that point at the new tables, drops UserEventMaskSetting, UserEvents and UserTaskRecords, and
 * then removes the indexes and referencing columns from ProcessSearchSettings and MatadataEvents.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddUserEventForTaskMining : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Foreign keys are dropped first, because a table that a constraint still references
            // cannot be dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_MatadataEvents_UserTaskRecords_UserTaskRecordId",
                schema: "BusinessKit",
                table: "MatadataEvents");

            // The constraint name is passed exactly as the database stores it, trailing tilde
            // included; any other spelling would not match the constraint.
            migrationBuilder.DropForeignKey(
                name: "FK_ProcessSearchSettings_UserEventMaskSetting_EventMaskSetting~",
                schema: "BusinessKit",
                table: "ProcessSearchSettings");

            migrationBuilder.DropTable(
                name: "UserEventMaskSetting",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "UserEvents",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "UserTaskRecords",
                schema: "BusinessKit");

            // Each index is dropped before the column it covers.
            migrationBuilder.DropIndex(
                name: "IX_ProcessSearchSettings_EventMaskSettingId",
                schema: "BusinessKit",
                table: "ProcessSearchSettings");

            migrationBuilder.DropIndex(
                name: "IX_MatadataEvents_UserTaskRecordId",
                schema: "BusinessKit",
                table: "MatadataEvents");

            migrationBuilder.DropColumn(
                name: "EventMaskSettingId",
                schema: "BusinessKit",
                table: "ProcessSearchSettings");

            migrationBuilder.DropColumn(
                name: "UserTaskRecordId",
                schema: "BusinessKit",
                table: "MatadataEvents");
        }
    }
}
