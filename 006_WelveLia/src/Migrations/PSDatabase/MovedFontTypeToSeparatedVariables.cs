/*
 * Replaces the integer FontType column of the BusinessKit Connectors table with two boolean
 * columns, FontBold and FontItalic, and Down restores the single integer column. Up adds the new
 * columns before it drops the old one, and Down drops them before it re-adds FontType.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240322085452_MovedFontTypeToSeparatedVariables")]
    public partial class MovedFontTypeToSeparatedVariables : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable with a default of false, so every existing row gets false
            // here, and no value is copied from FontType.
            migrationBuilder.AddColumn<bool>(
                name: "FontBold",
                schema: "BusinessKit",
                table: "Connectors",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "FontItalic",
                schema: "BusinessKit",
                table: "Connectors",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // FontType is dropped only after both boolean columns exist, and no step reads its
            // values before the drop.
            migrationBuilder.DropColumn(
                name: "FontType",
                schema: "BusinessKit",
                table: "Connectors");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "FontBold",
                schema: "BusinessKit",
                table: "Connectors");

            migrationBuilder.DropColumn(
                name: "FontItalic",
                schema: "BusinessKit",
                table: "Connectors");

            // FontType comes back as non-nullable with a default of 0, so every row gets 0
            // whatever its FontBold and FontItalic values were.
            migrationBuilder.AddColumn<int>(
                name: "FontType",
                schema: "BusinessKit",
                table: "Connectors",
                type: "integer",
                nullable: false,
                defaultValue: 0);
        }
    }
}
