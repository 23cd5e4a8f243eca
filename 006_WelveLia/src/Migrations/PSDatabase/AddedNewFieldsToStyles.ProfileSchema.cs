/*
 * Schema migration that adds two nullable boolean columns, BringToFront and Rotatable, to the
 * style table in the profile schema, and removes them again when rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable



namespace WelveLia.Migrations.PSDatabase
{
    public partial class AddedNewFieldsToStyles : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default value, so existing style rows get NULL rather than false in
            // both new columns.
            migrationBuilder.AddColumn<bool>(
                name: "BringToFront",
                schema: "profile",
                table: "style",
                type: "boolean",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "Rotatable",
                schema: "profile",
                table: "style",
                type: "boolean",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards any values stored in them, so reapplying Up afterwards
            // leaves them NULL.
            migrationBuilder.DropColumn(
                name: "BringToFront",
                schema: "profile",
                table: "style");

            migrationBuilder.DropColumn(
                name: "Rotatable",
                schema: "profile",
                table: "style");
        }
    }
}
