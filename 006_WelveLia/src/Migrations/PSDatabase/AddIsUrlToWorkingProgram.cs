/*
 * Entity Framework Core migration that adds a required boolean IsUrl column to
 * BusinessKit.WorkingPrograms in Up and drops it in Down.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240304100236_AddIsUrlToWorkingProgram")]
    public partial class AddIsUrlToWorkingProgram : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of false fills existing rows, so the non-nullable column can be added to
            // a table that already has data.
            migrationBuilder.AddColumn<bool>(
                name: "IsUrl",
                schema: "BusinessKit",
                table: "WorkingPrograms",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards its stored values, so running Up again resets every row
            // to false.
            migrationBuilder.DropColumn(
                name: "IsUrl",
                schema: "BusinessKit",
                table: "WorkingPrograms");
        }
    }
}
