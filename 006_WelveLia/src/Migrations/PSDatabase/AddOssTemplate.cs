/*
 * Entity Framework Core migration that adds a required integer column OrgStructureTemplate to
 * BusinessKit.OrganizationalStructure in Up and removes it in Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250205110540_AddOssTemplate")]
    public partial class AddOssTemplate : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is not nullable, so the default of 0 is what existing rows receive when
            // it is added.
            migrationBuilder.AddColumn<int>(
                name: "OrgStructureTemplate",
                schema: "BusinessKit",
                table: "OrganizationalStructure",
                type: "integer",
                nullable: false,
                defaultValue: 0);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored value, so rolling back and reapplying
            // leaves all rows at 0.
            migrationBuilder.DropColumn(
                name: "OrgStructureTemplate",
                schema: "BusinessKit",
                table: "OrganizationalStructure");
        }
    }
}
