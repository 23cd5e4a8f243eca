/*
 * Rolls back an Entity Framework Core migration by dropping two allocation tables from the
 * ProcessModeling schema.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddAllocationEntries : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also deletes all of its rows, so rolling back loses any stored
            // allocation data.
            migrationBuilder.DropTable(
                name: "AllocationEntries",
                schema: "ProcessModeling");

            migrationBuilder.DropTable(
                name: "AllocationSettings",
                schema: "ProcessModeling");
        }
    }
}
