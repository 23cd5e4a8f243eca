/*
 * Migration on PSDatabaseContext that adds a disabled EnabledRefreshToken entry to the JSON held
 * by one settings row.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

#pragma warning disable CS1591
#pragma warning disable CS0105

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250213135925_AddEnabledRefreshTokenSetting")]
    public partial class AddEnabledRefreshTokenSetting : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // jsonb_insert adds the key under the "settings" object of row 11's Value, with its
            // value stored as the string "false" and typed "bool"; the final false argument
            // matters only for arrays. If no row has Key 11, nothing is updated; if the key
            // already exists, PostgreSQL raises an error.
            migrationBuilder.Sql($@"update ""BusinessKit"".""Settings"" set ""Value"" = jsonb_insert(""Value""::jsonb, '{{settings,EnabledRefreshToken}}', '{{""title"": ""Включить автоматическое обновление токена"", ""value"": ""false"", ""type"": ""bool""}}'::jsonb, false) WHERE ""Key"" = (SELECT ""Key"" FROM ""BusinessKit"".""Settings"" WHERE ""Key"" = 11); ");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
