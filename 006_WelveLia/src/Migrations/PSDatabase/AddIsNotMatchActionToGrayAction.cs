/*
 * Entity Framework Core migration for the PSDatabaseContext model. Up adds a required boolean flag
 * column to the BusinessKit.GrayRecorderLogActions table, and Down removes it again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250818082033_AddIsNotMatchActionToGrayAction")]
    public partial class AddIsNotMatchActionToGrayAction : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of false fills existing rows, which a non-nullable column needs when it
            // is added to a table that already has data.
            migrationBuilder.AddColumn<bool>(
                name: "IsNotMatchProjectAction",
                schema: "BusinessKit",
                table: "GrayRecorderLogActions",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards its stored values, so running Up again resets every row
            // to false.
            migrationBuilder.DropColumn(
                name: "IsNotMatchProjectAction",
                schema: "BusinessKit",
                table: "GrayRecorderLogActions");
        }
    }
}
