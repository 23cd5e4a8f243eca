/*
 * EF Core schema migration that adds a Color and a FontSize column to the BusinessKit.Connectors
 * table in Up and removes both again in Down.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240111071027_AddedColorAndFontSizeToConnector")]
    public partial class AddedColorAndFontSizeToConnector : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Color is nullable text, so rows that already exist simply hold null after the
            // upgrade.
            migrationBuilder.AddColumn<string>(
                name: "Color",
                schema: "BusinessKit",
                table: "Connectors",
                type: "text",
                nullable: true);

            // FontSize is a non-nullable integer, so the defaultValue of 0 is needed to fill it
            // for rows that already exist.
            migrationBuilder.AddColumn<int>(
                name: "FontSize",
                schema: "BusinessKit",
                table: "Connectors",
                type: "integer",
                nullable: false,
                defaultValue: 0);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops both columns, which discards any colors or font sizes stored
            // since the upgrade.
            migrationBuilder.DropColumn(
                name: "Color",
                schema: "BusinessKit",
                table: "Connectors");

            migrationBuilder.DropColumn(
                name: "FontSize",
                schema: "BusinessKit",
                table: "Connectors");
        }
    }
}
