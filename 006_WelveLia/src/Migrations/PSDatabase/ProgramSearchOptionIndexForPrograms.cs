/*
 * Swaps the unique index on WorkingPrograms.ProcessName in the BusinessKit schema for a unique
 * index over ProcessName and ProgramSearchOption together; Down restores the single-column index.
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
    [Migration("20260904135757_ProgramSearchOptionIndexForPrograms")]
    public partial class ProgramSearchOptionIndexForPrograms : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old index must go first, or rows sharing a ProcessName but differing in
            // ProgramSearchOption would still be rejected.
            migrationBuilder.DropIndex(
                name: "IX_WorkingPrograms_ProcessName",
                table: "WorkingPrograms",
                schema: "BusinessKit");

            // Uniqueness now holds per pair: ("x", 1) and ("x", 2) can coexist, but a second ("x",
            // 1) cannot.
            migrationBuilder.CreateIndex(
                name: "IX_WorkingPrograms_ProcessName_ProgramSearchOption",
                table: "WorkingPrograms",
                columns: new[] { "ProcessName", "ProgramSearchOption" },
                schema: "BusinessKit",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Undoes Up in reverse order.
            migrationBuilder.DropIndex(
                name: "IX_WorkingPrograms_ProcessName_ProgramSearchOption",
                table: "WorkingPrograms",
                schema: "BusinessKit");

            // Fails if rows added since Up share a ProcessName with different options.
            migrationBuilder.CreateIndex(
                name: "IX_WorkingPrograms_ProcessName",
                table: "WorkingPrograms",
                column: "ProcessName",
                schema: "BusinessKit",
                unique: true);
        }
    }
}
