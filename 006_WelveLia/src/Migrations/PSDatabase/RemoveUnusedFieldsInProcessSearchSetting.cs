/*
 * An Entity Framework Core migration for PSDatabaseContext that removes the IsEnabled and
 * SearchType columns from the BusinessKit.ProcessSearchSettings table. Up drops both columns, and
 * Down adds them back as non-nullable columns with defaults.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250807124628_RemoveUnusedFieldsInProcessSearchSetting")]
    public partial class RemoveUnusedFieldsInProcessSearchSetting : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards its stored values, so a later rollback through Down
            // cannot bring them back.
            migrationBuilder.DropColumn(
                name: "IsEnabled",
                schema: "BusinessKit",
                table: "ProcessSearchSettings");

            migrationBuilder.DropColumn(
                name: "SearchType",
                schema: "BusinessKit",
                table: "ProcessSearchSettings");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so the default is needed to fill existing rows, which
            // all get false instead of their earlier values.
            migrationBuilder.AddColumn<bool>(
                name: "IsEnabled",
                schema: "BusinessKit",
                table: "ProcessSearchSettings",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // After a rollback, every existing row gets SearchType 0, whatever it held before.
            migrationBuilder.AddColumn<int>(
                name: "SearchType",
                schema: "BusinessKit",
                table: "ProcessSearchSettings",
                type: "integer",
                nullable: false,
                defaultValue: 0);
        }
    }
}
