/*
 * Adds a required integer SystemsCount column to the BusinessKit.GrayRecorderProcesses table when
 * applied, and removes it again when rolled back, so Up and Down undo each other.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250922072355_AddSystemsCountToGrayProcess")]
    public partial class AddSystemsCountToGrayProcess : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Rows that already exist get 0, because the column is NOT NULL and PostgreSQL needs a
            // default to fill them.
            migrationBuilder.AddColumn<int>(
                name: "SystemsCount",
                schema: "BusinessKit",
                table: "GrayRecorderProcesses",
                type: "integer",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any stored counts. Applying Up again restores zeros,
            // not the earlier values.
            migrationBuilder.DropColumn(
                name: "SystemsCount",
                schema: "BusinessKit",
                table: "GrayRecorderProcesses");
        }
    }
}
