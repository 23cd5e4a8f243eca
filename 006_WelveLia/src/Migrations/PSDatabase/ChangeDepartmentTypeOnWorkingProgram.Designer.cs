using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

// ReSharper disable InconsistentNaming

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240421112355_ChangeDepartmentTypeOnWorkingProgram")]
    public partial class ChangeDepartmentTypeOnWorkingProgram : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string[]>(
                name: "Departments",
                schema: "BusinessKit",
                table: "WorkingPrograms",
                type: "text[]",
                nullable: true);
            
            // Migration SQL Statement
            migrationBuilder
                .Sql(@"    UPDATE ""BusinessKit"".""WorkingPrograms"" SET ""Departments"" = ARRAY[""Department""]");

            migrationBuilder.DropColumn(
                name: "Department",
                schema: "BusinessKit",
                table: "WorkingPrograms");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "Department",
                schema: "BusinessKit",
                table: "WorkingPrograms",
                type: "text",
                nullable: true);
            
            // Migration SQL Statement
            migrationBuilder
                .Sql(@"    UPDATE ""BusinessKit"".""WorkingPrograms"" SET ""Department"" = ""Departments""[1]");

            migrationBuilder.DropColumn(
                name: "Departments",
                schema: "BusinessKit",
                table: "WorkingPrograms");
        }
    }
}
