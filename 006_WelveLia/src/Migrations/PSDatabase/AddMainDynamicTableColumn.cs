/*
 * Adds a required boolean IsMain column to the BusinessKit.DynamicFields table through an Entity
 * Framework Core migration, and Down removes it again.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(WelveLia.Infrastructure.Persistence.Context.PSDatabaseContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20240827133730_AddMainDynamicTableColumn")]
    public partial class AddMainDynamicTableColumn : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is not nullable, existing rows must get a value, so each one
            // starts with false.
            migrationBuilder.AddColumn<bool>(
                name: "IsMain",
                schema: "BusinessKit",
                table: "DynamicFields",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column loses any IsMain values stored since Up ran.
            migrationBuilder.DropColumn(
                name: "IsMain",
                schema: "BusinessKit",
                table: "DynamicFields");
        }
    }
}
