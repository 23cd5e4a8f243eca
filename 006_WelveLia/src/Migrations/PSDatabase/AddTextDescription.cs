/*
 * EF Core migration for the PSDatabase context that replaces the boolean Locked column on
 * BusinessKit.Nodes with a nullable integer TextPlacement column, and whose Down step reverses
 * that swap.
 */
#nullable disable
namespace WelveLia.Migrations.PSDatabase
{
    using WelveLia.Infrastructure.Persistence.Context;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240317102553_AddTextDescription")]
    public partial class AddTextDescription : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping Locked discards its stored values, so they cannot be recovered by Down.
            migrationBuilder.DropColumn(
                name: "Locked",
                table: "Nodes",
                schema: "BusinessKit");

            // Being nullable, the new column needs no default; existing rows simply get null.
            migrationBuilder.AddColumn<int>(
                name: "TextPlacement",
                table: "Nodes",
                type: "integer",
                nullable: true,
                schema: "BusinessKit");
        }

        /// <summary>
        /// Removes the setting added by Up and restores the lock column it dropped.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any TextPlacement values written since Up are lost here.
            migrationBuilder.DropColumn(
                name: "TextPlacement",
                table: "Nodes",
                schema: "BusinessKit");

            // A non-nullable column added to a populated table needs a default, so every existing
            // row comes back with Locked set to false.
            migrationBuilder.AddColumn<bool>(
                name: "Locked",
                table: "Nodes",
                type: "boolean",
                nullable: false,
                defaultValue: false,
                schema: "BusinessKit");
        }
    }
}
#nullable enable
