/*
 * EF Core migration for the PSDatabaseContext model that adds a nullable text column named
 * Connectors to the BusinessKit.Technologies table in Up and removes it again in Down.
 */
using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250621091741_AddTechnologyConnectorProperty")]
    public partial class AddTechnologyConnectorProperty : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows take NULL and need no default value.
            migrationBuilder.AddColumn<string>(
                name: "Connectors",
                schema: "BusinessKit",
                table: "Technologies",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up; any values stored in Connectors are lost when the column is dropped.
            migrationBuilder.DropColumn(
                name: "Connectors",
                schema: "BusinessKit",
                table: "Technologies");
        }
    }
}
