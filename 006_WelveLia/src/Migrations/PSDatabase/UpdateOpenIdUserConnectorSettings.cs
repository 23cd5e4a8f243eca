/*
 * Reshapes the BusinessKit.OpenIdUserConnectorSettings table for PSDatabaseContext through an
 * Entity Framework Core migration. Up removes four columns and the unique index on Key, then
 * renames two columns so their data carries over. Down restores the earlier shape, but the columns
 * it adds back come back without their former values. In both directions the index and the Key
 * column are handled in dependency order.
 */
#nullable disable
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260903080939_UpdateOpenIdUserConnectorSettings")]
    public partial class UpdateOpenIdUserConnectorSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The unique index covers the Key column, so it is removed before that column is
            // dropped.
            migrationBuilder.DropIndex(
                name: "IX_OpenIdUserConnectorSettings_Key",
                table: "OpenIdUserConnectorSettings",
                schema: "BusinessKit");

            // Dropping a column discards its stored values. Down can re-add the column but cannot
            // recover that data.
            migrationBuilder.DropColumn(
                name: "IconPath",
                table: "OpenIdUserConnectorSettings",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "Key",
                table: "OpenIdUserConnectorSettings",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "RedirectDelay",
                table: "OpenIdUserConnectorSettings",
                schema: "BusinessKit");

            migrationBuilder.DropColumn(
                name: "Title",
                table: "OpenIdUserConnectorSettings",
                schema: "BusinessKit");

            // Unlike the drops above, a rename keeps each row's existing value under the new
            // column name.
            migrationBuilder.RenameColumn(
                name: "RedirectUriHost",
                table: "OpenIdUserConnectorSettings",
                newName: "RedirectUri",
                schema: "BusinessKit");

            migrationBuilder.RenameColumn(
                name: "EntryAttributes",
                table: "OpenIdUserConnectorSettings",
                newName: "ClaimsMapping",
                schema: "BusinessKit");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The renames are reversed first, which returns RedirectUri and ClaimsMapping to their
            // earlier names with their values intact.
            migrationBuilder.RenameColumn(
                name: "RedirectUri",
                table: "OpenIdUserConnectorSettings",
                newName: "RedirectUriHost",
                schema: "BusinessKit");

            migrationBuilder.RenameColumn(
                name: "ClaimsMapping",
                table: "OpenIdUserConnectorSettings",
                newName: "EntryAttributes",
                schema: "BusinessKit");

            // Each re-added nullable text column is filled with null for every existing row.
            migrationBuilder.AddColumn<string>(
                name: "IconPath",
                table: "OpenIdUserConnectorSettings",
                type: "text",
                nullable: true,
                schema: "BusinessKit");

            migrationBuilder.AddColumn<string>(
                name: "Key",
                table: "OpenIdUserConnectorSettings",
                type: "text",
                nullable: true,
                schema: "BusinessKit");

            // The column is non-nullable, so the default of 0 is what fills it for rows that
            // already exist.
            migrationBuilder.AddColumn<int>(
                name: "RedirectDelay",
                table: "OpenIdUserConnectorSettings",
                type: "integer",
                nullable: false,
                defaultValue: 0,
                schema: "BusinessKit");

            migrationBuilder.AddColumn<string>(
                name: "Title",
                table: "OpenIdUserConnectorSettings",
                type: "text",
                nullable: true,
                schema: "BusinessKit");

            // The index is created last because its Key column must be added first. At that point
            // every existing row holds null in Key.
            migrationBuilder.CreateIndex(
                name: "IX_OpenIdUserConnectorSettings_Key",
                table: "OpenIdUserConnectorSettings",
                column: "Key",
                unique: true,
                schema: "BusinessKit");
        }
    }
}
