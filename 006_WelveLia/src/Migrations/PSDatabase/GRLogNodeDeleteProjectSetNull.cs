/*
 * EF Core migration that rebuilds the foreign key from GrayRecorderLogNodes.ProcessId to
 * TaskRecorderProjects.Id so that deleting a project clears the link on its log nodes. Up and Down
 * each drop the constraint and re-add it under the same name, differing only in the delete action.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240406172437_GRLogNodeDeleteProjectSetNull")]
    public partial class GRLogNodeDeleteProjectSetNull : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping first frees the constraint name, which the add below reuses.
            migrationBuilder.DropForeignKey(
                name: "FK_GrayRecorderLogNodes_TaskRecorderProjects_ProcessId",
                schema: "BusinessKit",
                table: "GrayRecorderLogNodes");

            // With SetNull, deleting a project sets ProcessId to null on each referencing log
            // node, so ProcessId must accept null.
            migrationBuilder.AddForeignKey(
                name: "FK_GrayRecorderLogNodes_TaskRecorderProjects_ProcessId",
                schema: "BusinessKit",
                table: "GrayRecorderLogNodes",
                column: "ProcessId",
                principalSchema: "BusinessKit",
                principalTable: "TaskRecorderProjects",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Same drop-then-add order as Up, since the name is reused.
            migrationBuilder.DropForeignKey(
                name: "FK_GrayRecorderLogNodes_TaskRecorderProjects_ProcessId",
                schema: "BusinessKit",
                table: "GrayRecorderLogNodes");

            // No onDelete is given, so the library's default delete action applies again.
            migrationBuilder.AddForeignKey(
                name: "FK_GrayRecorderLogNodes_TaskRecorderProjects_ProcessId",
                schema: "BusinessKit",
                table: "GrayRecorderLogNodes",
                column: "ProcessId",
                principalSchema: "BusinessKit",
                principalTable: "TaskRecorderProjects",
                principalColumn: "Id");
        }
    }
}
