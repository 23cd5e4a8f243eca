/*
 * Entity Framework Core migration for the PSDatabaseContext model that removes the RedirectUri
 * column from the BusinessKit.OpenIdUserConnectorSettings table and, when reverted, adds it back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260907080243_DropOpenIdUserConnectorRedirectUri")]
    public partial class DropOpenIdUserConnectorRedirectUri : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every value stored in it, and rolling back does not
            // bring those values back.
            migrationBuilder.DropColumn(
                name: "RedirectUri",
                table: "OpenIdUserConnectorSettings",
                schema: "BusinessKit");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The re-added column is nullable text, so existing rows get null instead of needing a
            // default value.
            migrationBuilder.AddColumn<string>(
                name: "RedirectUri",
                table: "OpenIdUserConnectorSettings",
                type: "text",
                schema: "BusinessKit",
                nullable: true);
        }
    }
}
