/*
 * Entity Framework Core migration for PSDatabaseContext, run in order by its timestamped id: Up
 * adds a nullable text column DashboardSourceUrl to BusinessKit.TaskRecorderProjects, and Down
 * removes it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20251021082847_AddDashboardUrlToProject")]
    public partial class AddDashboardUrlToProject : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows get NULL and no default value is needed.
            migrationBuilder.AddColumn<string>(
                name: "DashboardSourceUrl",
                schema: "BusinessKit",
                table: "TaskRecorderProjects",
                type: "text",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any URLs stored in it.
            migrationBuilder.DropColumn(
                name: "DashboardSourceUrl",
                schema: "BusinessKit",
                table: "TaskRecorderProjects");
        }
    }
}
