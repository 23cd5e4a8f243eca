/*
 * Adds a non-nullable boolean IsBrowserDimensional column to BusinessKit.UIClickEvents for the
 * PSDatabaseContext schema, and Down removes it to undo Up.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NpgsqlTypes;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240616194439_AddIsBrowserDimensionalToClickDimensional")]
    public partial class AddIsBrowserDimensionalToClickDimensional : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, the default of false gives any existing rows a
            // value, so the column can be added to a populated table.
            migrationBuilder.AddColumn<bool>(
                name: "IsBrowserDimensional",
                schema: "BusinessKit",
                table: "UIClickEvents",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored IsBrowserDimensional value.
            migrationBuilder.DropColumn(
                name: "IsBrowserDimensional",
                schema: "BusinessKit",
                table: "UIClickEvents");
        }
    }
}
