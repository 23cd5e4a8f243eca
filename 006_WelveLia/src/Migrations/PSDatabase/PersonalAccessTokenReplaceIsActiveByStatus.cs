#pragma warning disable CA1861
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20251202131051_PersonalAccessTokenReplaceIsActiveByStatus")]
    public partial class PersonalAccessTokenReplaceIsActiveByStatus : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The flag is dropped before Status exists, so no token's former on/off value carries
            // over into the new column.
            migrationBuilder.DropColumn(
                name: "IsActive",
                schema: "BusinessKit",
                table: "PersonalAccessTokens");

            // Every existing token, whether it was active or not, gets Status 0.
            migrationBuilder.AddColumn<int>(
                name: "Status",
                schema: "BusinessKit",
                table: "PersonalAccessTokens",
                type: "integer",
                nullable: false,
                defaultValue: 0);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "Status",
                schema: "BusinessKit",
                table: "PersonalAccessTokens");

            // Rolling back sets IsActive to false on every row, whatever its Status held.
            migrationBuilder.AddColumn<bool>(
                name: "IsActive",
                schema: "BusinessKit",
                table: "PersonalAccessTokens",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }
    }
}
