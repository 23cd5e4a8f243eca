/*
 * Entity Framework Core migration for PSDatabaseContext that adds a PsuFact column to
 * BusinessKit.TaskRecorderProjects in Up and removes it again in Down.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20251016115913_AddPsuFactColumnInTaskRecorderProject")]
    public partial class AddPsuFactColumnInTaskRecorderProject : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, rows that already exist are filled with the
            // default 0; new rows get 0 when no value is supplied.
            migrationBuilder.AddColumn<float>(
                name: "PsuFact",
                schema: "BusinessKit",
                table: "TaskRecorderProjects",
                type: "real",
                nullable: false,
                defaultValue: 0f);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up by dropping the column, so any PsuFact values stored since then are
            // lost.
            migrationBuilder.DropColumn(
                name: "PsuFact",
                schema: "BusinessKit",
                table: "TaskRecorderProjects");
        }
    }
}
