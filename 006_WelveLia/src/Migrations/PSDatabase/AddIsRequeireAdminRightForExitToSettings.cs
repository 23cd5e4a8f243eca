/*
 * Adds a non-nullable boolean column IsRequireAdminForExit to BusinessKit.ProcessSearchSettings
 * for PSDatabaseContext, and Down removes it again when the migration is rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240718102627_AddIsRequeireAdminRightForExitToSettings")]
    public partial class AddIsRequeireAdminRightForExitToSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so the default of false is what fills it in rows that
            // already exist.
            migrationBuilder.AddColumn<bool>(
                name: "IsRequireAdminForExit",
                schema: "BusinessKit",
                table: "ProcessSearchSettings",
                type: "boolean",
                rowVersion: false,
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards its stored values, so running Up again resets every row
            // to false.
            migrationBuilder.DropColumn(
                name: "IsRequireAdminForExit",
                schema: "BusinessKit",
                table: "ProcessSearchSettings");
        }
    }
}
