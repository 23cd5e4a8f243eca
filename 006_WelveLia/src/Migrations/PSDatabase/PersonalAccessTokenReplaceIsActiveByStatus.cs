/*
 * EF Core migration for PSDatabaseContext that swaps the boolean IsActive column of
 * BusinessKit.PersonalAccessTokens for an integer Status. Each direction adds the new column,
 * copies values across with raw SQL, then drops the old column, because the copy reads the column
 * being removed.
 */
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
            // The non-null column needs a default so existing rows can hold it; the update below
            // then overwrites every row with 1 or 2.
            migrationBuilder.AddColumn<int>(
                name: "Status",
                schema: "BusinessKit",
                table: "PersonalAccessTokens",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Each token's former on/off value carries over: active (1) or revoked (2).
            migrationBuilder.Sql(@"UPDATE ""BusinessKit"".""PersonalAccessTokens"" SET ""Status"" = CASE WHEN ""IsActive"" THEN 1 ELSE 2 END;");

            // Must follow the update, which still reads IsActive.
            migrationBuilder.DropColumn(
                name: "IsActive",
                schema: "BusinessKit",
                table: "PersonalAccessTokens");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Default false fills existing rows until the update; any Status other than 1, such as
            // 2, ends up false.
            migrationBuilder.AddColumn<bool>(
                name: "IsActive",
                schema: "BusinessKit",
                table: "PersonalAccessTokens",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Rolling back keeps IsActive true on the rows whose Status is active (1).
            migrationBuilder.Sql(@"UPDATE ""BusinessKit"".""PersonalAccessTokens"" SET ""IsActive"" = ""Status"" = 1;");

            // Dropped only after the update has read Status.
            migrationBuilder.DropColumn(
                name: "Status",
                schema: "BusinessKit",
                table: "PersonalAccessTokens");
        }
    }
}
