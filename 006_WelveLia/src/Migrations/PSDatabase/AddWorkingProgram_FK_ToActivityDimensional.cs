/*
 * Adds a nullable integer WorkingProgramId column to BusinessKit.ActivityEvents, indexes it, and
 * ties it by foreign key to WorkingPrograms.Id. Down removes these in reverse order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240419120635_AddWorkingProgram_FK_ToActivityDimensional")]
    public partial class AddWorkingProgram_FK_ToActivityDimensional : Migration
    {
        /// <summary>
        /// The column must exist before the index and foreign key can refer to it.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable, existing rows get null and need no backfill, and
            // ReferentialAction.SetNull has a null to write.
            migrationBuilder.AddColumn<int>(
                name: "WorkingProgramId",
                schema: "BusinessKit",
                table: "ActivityEvents",
                type: "integer",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_ActivityEvents_WorkingProgramId",
                schema: "BusinessKit",
                table: "ActivityEvents",
                column: "WorkingProgramId");

            // Deleting a working program sets WorkingProgramId to null in its activity events,
            // rather than deleting those events or blocking the delete.
            migrationBuilder.AddForeignKey(
                name: "FK_ActivityEvents_WorkingPrograms_WorkingProgramId",
                schema: "BusinessKit",
                table: "ActivityEvents",
                column: "WorkingProgramId",
                principalSchema: "BusinessKit",
                principalTable: "WorkingPrograms",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint depends on the column, so it is dropped first.
            migrationBuilder.DropForeignKey(
                name: "FK_ActivityEvents_WorkingPrograms_WorkingProgramId",
                schema: "BusinessKit",
                table: "ActivityEvents");

            migrationBuilder.DropIndex(
                name: "IX_ActivityEvents_WorkingProgramId",
                schema: "BusinessKit",
                table: "ActivityEvents");

            // Dropping the column discards any stored working program links.
            migrationBuilder.DropColumn(
                name: "WorkingProgramId",
                schema: "BusinessKit",
                table: "ActivityEvents");
        }
    }
}
