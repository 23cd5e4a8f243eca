/*
 * Adds a required boolean MultiplyValues column to BusinessKit.OrgStructTemplates for the
 * PSDatabaseContext schema, and removes it again when the migration is rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250528054826_AddMultiplyValuesToOrgStruct")]
    public partial class AddMultiplyValuesToOrgStruct : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so the false default is what fills rows that already
            // exist when it is added.
            migrationBuilder.AddColumn<bool>(
                name: "MultiplyValues",
                schema: "BusinessKit",
                table: "OrgStructTemplates",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes the column together with every value stored in it.
            migrationBuilder.DropColumn(
                name: "MultiplyValues",
                schema: "BusinessKit",
                table: "OrgStructTemplates");
        }
    }
}
