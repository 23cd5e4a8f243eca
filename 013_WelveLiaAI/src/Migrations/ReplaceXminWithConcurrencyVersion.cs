/*
 * Adds a non-nullable bigint column named ConcurrencyVersion to four tables in the ai schema, and
 * Down removes the same four columns. The framework runs Up when it applies this migration and
 * Down when it rolls it back. Each column starts at 0 on rows that already exist.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.AI.Persistence;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace WelveLia.AI.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AiDbContext))]
    [Migration("20260928075440_ReplaceXminWithConcurrencyVersion")]
    public partial class ReplaceXminWithConcurrencyVersion : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so rows that already exist need a value; defaultValue 0L
            // gives each existing WatchedTasks row a ConcurrencyVersion of 0.
            migrationBuilder.AddColumn<long>(
                name: "ConcurrencyVersion",
                schema: "ai",
                table: "WatchedTasks",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);

            // Same column definition as above; existing link rows also start at 0.
            migrationBuilder.AddColumn<long>(
                name: "ConcurrencyVersion",
                schema: "ai",
                table: "EvvivioUserEmployeeLinks",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);

            // Existing identity rows likewise get 0.
            migrationBuilder.AddColumn<long>(
                name: "ConcurrencyVersion",
                schema: "ai",
                table: "EmployeeExternalIdentities",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);

            // Last of the four tables; ChatAttachments rows also start at 0.
            migrationBuilder.AddColumn<long>(
                name: "ConcurrencyVersion",
                schema: "ai",
                table: "ChatAttachments",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops each column, so any version values stored since Up ran are lost.
            migrationBuilder.DropColumn(
                name: "ConcurrencyVersion",
                schema: "ai",
                table: "WatchedTasks");

            migrationBuilder.DropColumn(
                name: "ConcurrencyVersion",
                schema: "ai",
                table: "EvvivioUserEmployeeLinks");

            migrationBuilder.DropColumn(
                name: "ConcurrencyVersion",
                schema: "ai",
                table: "EmployeeExternalIdentities");

            migrationBuilder.DropColumn(
                name: "ConcurrencyVersion",
                schema: "ai",
                table: "ChatAttachments");
        }
    }
}
