/*
 * EF Core migration for PSDatabaseContext that adds a required boolean IsBrowser column to
 * BusinessKit.ActivityEvents in Up and removes it in Down, so the two steps undo each other.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240229071933_AddIsBrowserToActivityDimensional")]
    public partial class AddIsBrowserToActivityDimensional : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default gives rows that already exist a value, so the non-nullable column
            // can be added to a populated table.
            migrationBuilder.AddColumn<bool>(
                name: "IsBrowser",
                schema: "BusinessKit",
                table: "ActivityEvents",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column loses every stored IsBrowser value, and running Up again sets
            // them all back to false.
            migrationBuilder.DropColumn(
                name: "IsBrowser",
                schema: "BusinessKit",
                table: "ActivityEvents");
        }
    }
}
