/*
 * Adds an integer ProgramSearchOption column to BusinessKit.WorkingPrograms and sets it from the
 * existing IsUrl flag; reverting drops the column again.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using WelveLia.Infrastructure.Persistence.Context;
#nullable disable
namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240417094541_AddSearchOptionToWorkingProgram")]
    public partial class AddSearchOptionToWorkingProgram : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable with default 0, so every existing row starts at 0 before
            // the backfill below.
            migrationBuilder.AddColumn<int>(
                name: "ProgramSearchOption",
                schema: "BusinessKit",
                table: "WorkingPrograms",
                type: "integer",
                defaultValue: 0,
                nullable: false);
            // Must run after AddColumn; rows with IsUrl true become 1, the others stay 0.
            migrationBuilder.Sql(
                sql: "UPDATE \"BusinessKit\".\"WorkingPrograms\" SET \"ProgramSearchOption\" = 1 WHERE \"IsUrl\"");
        }
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // IsUrl is left untouched, so only the derived values are lost on revert.
            migrationBuilder.DropColumn(
                name: "ProgramSearchOption",
                schema: "BusinessKit",
                table: "WorkingPrograms");
        }
    }
}
