#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240409083615_AddedNewFieldsToStyles")]
    public partial class AddedNewFieldsToStyles : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, the default of false is what fills it for rows
            // already in Styling when the column is added; without a default those rows would have
            // no valid value.
            migrationBuilder.AddColumn<bool>(
                name: "FontBold",
                schema: "BusinessKit",
                table: "Styling",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "FontItalic",
                schema: "BusinessKit",
                table: "Styling",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "FontStrikethrough",
                schema: "BusinessKit",
                table: "Styling",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "FontUnderline",
                schema: "BusinessKit",
                table: "Styling",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // The same four columns are repeated for NotationElementStyles with identical type and
            // default, so both tables carry matching font flags.
            migrationBuilder.AddColumn<bool>(
                name: "FontBold",
                schema: "BusinessKit",
                table: "NotationElementStyles",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "FontItalic",
                schema: "BusinessKit",
                table: "NotationElementStyles",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "FontStrikethrough",
                schema: "BusinessKit",
                table: "NotationElementStyles",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "FontUnderline",
                schema: "BusinessKit",
                table: "NotationElementStyles",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards whatever flags were stored in it, so a rollback followed
            // by re-applying Up leaves every row back at false.
            migrationBuilder.DropColumn(
                name: "FontBold",
                schema: "BusinessKit",
                table: "Styling");

            migrationBuilder.DropColumn(
                name: "FontItalic",
                schema: "BusinessKit",
                table: "Styling");

            migrationBuilder.DropColumn(
                name: "FontStrikethrough",
                schema: "BusinessKit",
                table: "Styling");

            migrationBuilder.DropColumn(
                name: "FontUnderline",
                schema: "BusinessKit",
                table: "Styling");

            // Drops the NotationElementStyles copies; each drop names its schema and table, as in
            // Up, so the same-named columns in Styling are not affected.
            migrationBuilder.DropColumn(
                name: "FontBold",
                schema: "BusinessKit",
                table: "NotationElementStyles");

            migrationBuilder.DropColumn(
                name: "FontItalic",
                schema: "BusinessKit",
                table: "NotationElementStyles");

            migrationBuilder.DropColumn(
                name: "FontStrikethrough",
                schema: "BusinessKit",
                table: "NotationElementStyles");

            // Last of the eight drops, matching the final AddColumn in Up.
            migrationBuilder.DropColumn(
                name: "FontUnderline",
                schema: "BusinessKit",
                table: "NotationElementStyles");
        }
    }
}
