/*
 * Entity Framework Core migration that removes the KeyboardInputEvents, UIClickEvents and
 * TaskRecords tables from the BusinessKit schema, along with the foreign key and index on
 * MatadataEvents that referenced TaskRecords. Down is empty, so reverting leaves the schema
 * unchanged.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;
#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250526091521_DeleteUnusedTmTables")]
    public partial class DeleteUnusedTmTables : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The constraint must go before TaskRecords is dropped, since a table still referenced
            // by a foreign key cannot be dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_MatadataEvents_TaskRecords_TaskRecordId",
                table: "MatadataEvents",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "KeyboardInputEvents",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "UIClickEvents",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "TaskRecords",
                schema: "BusinessKit");

            // Only the index is removed; MatadataEvents keeps its TaskRecordId column.
            migrationBuilder.DropIndex(
                name: "IX_MatadataEvents_TaskRecordId",
                table: "MatadataEvents",
                schema: "BusinessKit");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
