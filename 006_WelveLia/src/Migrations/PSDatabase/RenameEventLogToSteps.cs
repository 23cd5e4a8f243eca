/*
 * Entity Framework Core migration that renames the BusinessKit table EventLogToSteps to
 * StatusToProcessSteps when applied, and renames it back when reverted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable
namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231025134446_RenameEventLogToSteps")]
    public partial class RenameEventLogToSteps : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Renaming in place keeps the table's existing rows, which dropping and recreating it
            // would not.
            migrationBuilder.RenameTable(
                name: "EventLogToSteps",
                schema: "BusinessKit",
                newName: "StatusToProcessSteps");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The schema and names are swapped relative to Up, so a rollback restores the earlier
            // table name.
            migrationBuilder.RenameTable(
                name: "StatusToProcessSteps",
                schema: "BusinessKit",
                newName: "EventLogToSteps");
        }
    }
}
