/*
 * Migration for PSDatabaseContext that reshapes the BusinessKit.AllocationDailyDataItem table: Up
 * renames the WorkerId column to Worker and adds a nullable text Position column, and Down undoes
 * both steps in reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231003105946_AddedWorkerAndPositionToAllocationItems")]
    public partial class AddedWorkerAndPositionToAllocationItems : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A rename keeps the existing values, which a drop and re-add would lose.
            migrationBuilder.RenameColumn(
                name: "WorkerId",
                schema: "BusinessKit",
                table: "AllocationDailyDataItem",
                newName: "Worker");

            // Nullable, so existing rows get no value and need no default.
            migrationBuilder.AddColumn<string>(
                name: "Position",
                schema: "BusinessKit",
                table: "AllocationDailyDataItem",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any Position data stored since Up ran.
            migrationBuilder.DropColumn(
                name: "Position",
                schema: "BusinessKit",
                table: "AllocationDailyDataItem");

            // Restores the old column name, reversing the first step of Up.
            migrationBuilder.RenameColumn(
                name: "Worker",
                schema: "BusinessKit",
                table: "AllocationDailyDataItem",
                newName: "WorkerId");
        }
    }
}
