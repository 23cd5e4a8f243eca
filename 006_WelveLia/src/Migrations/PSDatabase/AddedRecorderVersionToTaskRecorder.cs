/*
 * Entity Framework Core migration for the PSDatabaseContext: Up adds a nullable text Version
 * column to BusinessKit.TaskRecorders, and Down removes it again to roll back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20230817115306_AddedRecorderVersionToTaskRecorder")]
    public partial class AddedRecorderVersionToTaskRecorder : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows get null and need no default value.
            migrationBuilder.AddColumn<string>(
                name: "Version",
                table: "TaskRecorders",
                schema: "BusinessKit",
                type: "text",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any version values stored since Up ran.
            migrationBuilder.DropColumn(
                name: "Version",
                table: "TaskRecorders",
                schema: "BusinessKit");
        }
    }
}
