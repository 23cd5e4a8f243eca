/*
 * An Entity Framework Core migration for the PSDatabaseContext that adds a nullable text column,
 * ProcessName, to two log event tables in the BusinessKit schema, and removes it again on
 * rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240822082252_AddProcessNameToLogEvent")]
    public partial class AddProcessNameToLogEvent : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing rows simply get null and no default value
            // is needed.
            migrationBuilder.AddColumn<string>(
                name: "ProcessName",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogEvents",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ProcessName",
                schema: "BusinessKit",
                table: "GrayRecorderLogEvents",
                type: "text",
                nullable: true);
        }

        /// <summary>
        /// Reverses Up by dropping the same two columns, which discards any process names already
        /// stored.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "ProcessName",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogEvents");

            migrationBuilder.DropColumn(
                name: "ProcessName",
                schema: "BusinessKit",
                table: "GrayRecorderLogEvents");
        }
    }
}
