/*
 * Entity Framework Core migration that adds a required integer PropertyGroupId column to the
 * BusinessKit.PropertyTemplates table in Up and removes it again in Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(WelveLia.Infrastructure.Persistence.Context.PSDatabaseContext))]
    [Migration("20230904083118_AddPropertyGroup")]
    public partial class AddPropertyGroup : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, rows already in the table are filled with the
            // default of 0 when the column is added.
            migrationBuilder.AddColumn<int>(
                name: "PropertyGroupId",
                table: "PropertyTemplates",
                type: "integer",
                schema: "BusinessKit",
                nullable: false,
                defaultValue: 0);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting drops the column together with every PropertyGroupId value stored in it.
            migrationBuilder.DropColumn(
                name: "PropertyGroupId",
                table: "PropertyTemplates",
                schema: "BusinessKit");
        }
    }
}
